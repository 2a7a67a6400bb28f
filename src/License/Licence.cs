/*
 * Checks a license file that holds a JWT before the tool runs. Authorize reads the file and
 * verifies the RS256 signature over "header.payload" against an embedded RSA public key. It then
 * decodes the payload into Payload and checks its nbf and exp claims, which are Unix seconds,
 * against the current UTC time. Only a payload that passes every check is kept, and
 * DisplayLicenseInfo prints nothing until that has happened. Errors builds the exceptions thrown
 * for a missing file, a malformed token or a license outside its period.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using JWT;
using JWT.Algorithms;
using JWT.Serializers;

namespace Robexcel.License
{
     class Authorizer
     {
         private readonly string _licensePath;
         /// <summary>
         /// Set only at the end of a successful Authorize; it stays null until then.
         /// </summary>
         private Payload _payload;
         /// <summary>
         /// Unix epoch, used both to turn the current time into seconds and to turn exp back into a
         /// date.
         /// </summary>
         private readonly DateTime _unixStartDate = new DateTime(1970, 1, 1);

         public Authorizer(string licenseFile)
         {
             _licensePath = licenseFile;
         }

         /// <summary>
         /// Returns false for a wrong signature or a payload that does not map to Payload. Throws
         /// for a missing or empty file, a malformed token, a non-numeric time claim, or a license
         /// outside its period.
         /// </summary>
         public bool Authorize()
         {
             var token = ReadTokenFromFile();

             // An existing but empty file also reads as "", so it is reported as not found too.
             if (token == "")
             {
                 throw Errors.NotFoundLicenseFile();
             }

             // Exceptions from splitting, base64 decoding or key import, such as a token with
             // fewer than three dot-separated parts, become the not-valid error, while a
             // well-formed token with a wrong signature returns false.
             try
             {
                 if (!VerifySignature(token))
                 {
                     return false;
                 }
             }
             catch (Exception)
             {
                 throw Errors.LicenseNotValid();
             }
             
             // Passing false stops the decoder from verifying again, because the signature was
             // already checked above.
             var json = GetJwtDecoder().DecodeToObject(typeof(Payload), new JwtParts(token), false);
             
             if (!(json is Payload payload))
             {
                 return false;
             }

             // For example, nbf "100" with the clock at 50 seconds past the epoch throws here; exp
             // "100" at 200 seconds throws below.
             if (IsNotBefore(payload.nbf))
             {
                 throw Errors.LicensePeriodNotStarted(payload);
             }

             if (IsExpired(payload.exp))
             {
                 throw Errors.LicenseExpired(payload);
             }

             _payload = payload;
             
             return true;
         }

         private string ReadTokenFromFile()
         {
             if (File.Exists(_licensePath))
             {
                 return File.ReadAllText(_licensePath);
             }
             return "";
         }

         private bool VerifySignature(string token)
         {
             // The signature covers the exact text "header.payload" as it appears in the token, so
             // that text is rebuilt from the parts rather than re-encoded.
             var jwtParts = token.Split('.');
             
             var rsa = new RSACryptoServiceProvider();
             // Modulus and exponent are both stored as base64url and become the big-endian bytes
             // that RSAParameters expects.
             var paddedExponent = FromBase64Url("AQAB");
             rsa.ImportParameters(new RSAParameters
             {
                 Modulus = FromBase64Url(GetPublicKey()),
                 Exponent = paddedExponent
             });

             // SHA-256 over the first two parts, which the PKCS#1 deformatter checks against the
             // decoded third part.
             var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(jwtParts[0] + "." + jwtParts[1]));
             
             RSAPKCS1SignatureDeformatter formatter = new RSAPKCS1SignatureDeformatter(rsa);
             formatter.SetHashAlgorithm("SHA256");
             
             return formatter.VerifySignature(hash, FromBase64Url(jwtParts[2]));
         }

         private byte[] FromBase64Url(string base64Url)
         {
             // Restores the stripped padding, e.g. length 10 gives 10 % 4 = 2, so "==" is
             // appended; a remainder of 1 adds "===", which Convert rejects.
             var padded = base64Url.Length % 4 == 0
                 ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
             var base64 = padded.Replace("_", "/")
                 .Replace("-", "+");
             
             return Convert.FromBase64String(base64);
         }

         /// <summary>
         /// Only tokens signed with the private key matching this modulus pass VerifySignature.
         /// </summary>
         private string GetPublicKey()
         {
             return "34ramjzFslgT8A31XgFbdjfOFZkjHf_bNX7RkjOJR-P-T4PV7bfePe49L5STdwnlPwqafFMGMxZOcXBxZmaluMGlFR6Dw0Uz3f5AnJMl4IwZve3bIgcjLN0RNJe-QbwhVAzNag1NeLCq3TCwaNZZ5nbLBu0B64pOaDtMXzVbAZP1mAOr6WHNMaSsGe2FcBvPjBaKGcLgfNpEZQKv7YXTbuuQKXM-T9O4lKGBie1m4aL6EsWRLR1C33K8buJaYAMLgNrx9ijVYRbDCbn-I2iI7VlrIt2Kk6VPt58vN0Y1HK-BFt_EiRnjivCZKHk6DfHWlvlg6oYPYfGS-ahDXlS04NGRTOzwgVkkSBI9YeT0KG0kiE8BJNIEda0kjBqg2XgYFN7grgdCSYVNqPG-hsO5Cxyd4dkgDiLYgHDcCB1ePIsoz_KDZuC7NWvB8NwRwdFehnZ-reguAs9LOA1pNy21dCPdUF27LrutjZdramOT73Wd42PcsdnS0vRvgdDGvO9KbdUquyfUXiPkEfmu7Zg6tCey7Bi1MYTNq7-5dlj9NWmWD8qqkD3RuQoQDWE4smn0zVQhbi58RE9ikPXhfdJ5ZLCq-UWEZbQlJwkfpT8NE-UUyZhcfXlZe0cB2jIbDieaQT6fA9bGwCI8NHbhqcrSJGoKVjExImlLOI4R3C70tSs";
         }

         /// <summary>
         /// Only DecodeToObject with verification off is called on this decoder, so it just
         /// base64url-decodes the payload and deserializes it with Json.NET.
         /// </summary>
         private IJwtDecoder GetJwtDecoder()
         {
             var serializer = new JsonNetSerializer();
             IDateTimeProvider provider = new UtcDateTimeProvider();
             IJwtValidator validator = new JwtValidator(serializer, provider);
             IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();
             IJwtAlgorithm algorithm = new RS256Algorithm(RSA.Create());
             
             return new JwtDecoder(serializer, validator, urlEncoder, algorithm);
         }
         
         private double UnixTimeNow() => DateTime.UtcNow.Subtract(_unixStartDate).TotalSeconds;
         
         /// <summary>
         /// True while now is at or before nbf, so a license is not usable in the very second given
         /// by nbf. A missing claim makes TryParse fail and throw.
         /// </summary>
         private bool IsNotBefore(string nbf)
         {
             if (!double.TryParse(nbf, out var nbfTime))
             {
                 throw Errors.LicenseNotValid();
             }
             
             return UnixTimeNow() <= nbfTime;
         }
         
         /// <summary>
         /// True only once now is strictly past exp; the exact exp second still counts as valid.
         /// </summary>
         private bool IsExpired(string exp)
         {
             if (!double.TryParse(exp, out var expTime))
             {
                 throw Errors.LicenseNotValid();
             }

             return UnixTimeNow() > expTime;
         }

         public void DisplayLicenseInfo()
         {
             if (_payload == null) return;

             // Parsing exp cannot fail here, because Authorize parsed it before storing the
             // payload.
             var local = _unixStartDate.AddSeconds(double.Parse(_payload.exp)).ToLocalTime();
             
             Console.WriteLine($"License for '{_payload.aud}' is valid till {local}.");
         }
     }

     /// <summary>
     /// Each method returns its exception rather than throwing it, so callers write "throw
     /// Errors.X()"; every message ends with Contacts.
     /// </summary>
     public class Errors
     {
         private const string Contacts = "Please contact with developers: support@vendor.example";
         public static Exception NotFoundLicenseFile() =>
             new Exception($"License file has not been found. {Contacts}");
         
         public static Exception LicenseNotValid() =>
             new Exception($"License is not valid. {Contacts}");
         
         public static Exception LicensePeriodNotStarted(Payload license) =>
             new Exception($"License period for '{license.aud}' has not been started. {Contacts}");

         public static Exception LicenseExpired(Payload license) =>
             new Exception($"License period for '{license.aud}' is expired. {Contacts}");
     }

     /// <summary>
     /// The claims are kept as text, and the time checks parse nbf and exp to seconds.
     /// </summary>
     public class Payload
     {
         // LicenseId
         public string lid { get; set; }
         // Date of issue
         public string iat { get; set; }
         // Start date of validity of the license
         public string nbf { get; set; }
         // Client name
         public string aud { get; set; }
         // TIN (tax identification number)
         public string tin { get; set; }
         // OGRN (primary state registration number)
         public string psrn { get; set; }
         // End date of validity of the license
         public string exp { get; set; }
     }
}
