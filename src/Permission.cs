/*
 * Issues and checks short-lived, single-use permission tokens for temporary downloads, URL
 * downloads and browser uploads. Each token holds a 32-character GUID string cached in
 * MemoryCache.Default under PERMISSION_CACHE_KEY_PREFIX + keyword + that string. Create and
 * Validate for one operation must use the same keyword, which the public wrappers build from the
 * operation name and the file path or id. ValidatePermissionKey reads the algorithm code at the
 * start of the key, recovers the random string, and succeeds only if the cache entry still exists.
 * It then removes the entry, so a key passes once.
 */
using System;
using System.Runtime.Remoting.Contexts;
using System.Collections.Generic;
using System.Web;
using VALRELIO.Runtime.Common;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace VALRELIO.Services.FileService
{
    public class Permission
    {
         /// <summary>
         /// These four-character codes are put at the start of keys and matched with StartsWith
         /// during validation; no code is a prefix of another.
         /// </summary>
         internal const string PERMISSION_ALGO_DEBUG = "0600";
         internal const string PERMISSION_ALGO_3DES_RANDOM = "0601";
         internal const string PERMISSION_ALGO_FORMS_ATUH = "0602";

         /// <summary>
         /// A full cache key is this prefix + keyword (+ user name for 0602) + random string.
         /// </summary>
         internal const string PERMISSION_CACHE_KEY_PREFIX = "Cache.Fs.Permission.Key.";

         /// <summary>
         /// This Base64 text is decoded to the 3DES key bytes both when 0601 keys are encrypted and
         /// when they are decrypted, so changing it voids all outstanding 0601 keys.
         /// </summary>
         internal const string PERMISSION_3DES_KEY_BASE64_ALOG_0601 = "jh8I/oHMc773zf/UMXjDVqKd9ytwJ6UkxgxcwQw9L+e=";

         /// <summary>
         /// Caches a random string under the same keyword as CreateDownloadTempKey, but the
         /// returned text has another format. The expiry is left at the default of 2 minutes.
         /// </summary>
         internal static string CreateDownloadTempRandomString(string filePathName, string algo)
         {
             return CreatePermissionRandomString(algo, "DownloadTemp_" + filePathName);
         }
         /// <summary>
         /// For example, path "a.txt" with algo "0600" returns "0600" + GUID and caches prefix +
         /// "DownloadTemp_a.txt" + GUID.
         /// </summary>
         internal static string CreateDownloadTempKey(string filePathName, string algo,int expireMinutes = 2)
         {
             return CreatePermissionKey(algo, "DownloadTemp_" + filePathName, expireMinutes);
         }

         internal static bool ValidateDownloadTempKey(string filePathName, string key)
         {
             return ValidatePermissionKey(key, "DownloadTemp_" + filePathName);
         }



         internal static bool ValidateActiveXDownloadKey(string fileID, string key)
         {
             return true;
         }

         internal static string CreateUrlDownloadRandomString(long fileID, string algo)
         {
             return CreatePermissionRandomString(algo, "UrlDownload_" + fileID.ToString());
         }

         /// <summary>
         /// For example, fileID 42 with "0602" for user "u" returns "0602" + GUID and caches
         /// "Cache.Fs.Permission.Key.u_UrlDownload_42" + GUID.
         /// </summary>
         public static string CreateUrlDownloadKey(long fileID, string algo,int expireMinutes = 2)
         {
             return CreatePermissionKey(algo,"UrlDownload_" + fileID.ToString(), expireMinutes);
         }

         /// <summary>
         /// Succeeds only for a key made by CreateUrlDownloadKey with the same fileID, and only
         /// once.
         /// </summary>
         internal static bool ValidateUrlDownloadKey(long fileID,string key)
         {
             return ValidatePermissionKey(key,"UrlDownload_" + fileID.ToString());
         }

         internal static string CreateBrowserUploadRandomString(string algo)
         {
             return CreatePermissionRandomString(algo, "BrowserUpload");
         }

         internal static string CreateBrowserUploadKey(string algo, int expireMinutes = 2)
         {
             return CreatePermissionKey(algo, "BrowserUpload", expireMinutes);
         }

         internal static bool ValidateBrowserUploadKey(string key)
         {
             return ValidatePermissionKey(key, "BrowserUpload");
         }

         /// <summary>
         /// A GUID in default format with its hyphens removed gives 32 hexadecimal digits.
         /// </summary>
         private static string _makeRandomString()
         {
             return System.Guid.NewGuid().ToString().Replace("-", "");
         }

         /// <summary>
         /// The cached value 0 is never read; only the presence of the key matters. MemoryCache.Add
         /// does not replace an existing entry, and the sliding expiration drops the entry after
         /// expireMinutes without access.
         /// </summary>
         private static void _addRndStrToMemoryCache(string rndStr,string cacheKeyword,int expireMinutes)
         {
             string cacheKey = PERMISSION_CACHE_KEY_PREFIX + cacheKeyword + rndStr;
             System.Runtime.Caching.CacheItemPolicy p = new System.Runtime.Caching.CacheItemPolicy();
             p.SlidingExpiration = TimeSpan.FromMinutes(expireMinutes);
             System.Runtime.Caching.MemoryCache.Default.Add(
                 new System.Runtime.Caching.CacheItem(cacheKey, 0),
                 p);
         }

         /// <summary>
         /// The entry is removed on the first successful check, which makes each token single-use.
         /// The method returns false once the entry has expired or been consumed.
         /// </summary>
         public static bool _rndStrExistsInCahce(string rndStr,string cacheKeyword)
         {
             string cacheKey = PERMISSION_CACHE_KEY_PREFIX + cacheKeyword + rndStr;
             if (System.Runtime.Caching.MemoryCache.Default.Contains(cacheKey))
             {
                 System.Runtime.Caching.MemoryCache.Default.Remove(cacheKey);
                 return true;
             }
             return false;
         }

         /// <summary>
         /// Any exception from decoding the constant key or from decryption is swallowed and turned
         /// into null.
         /// </summary>
         private static string _decryptKeyStringAlgo0601(string cipherBase64) 
         {
             try
             {
                 byte[] key2 = Convert.FromBase64String(PERMISSION_3DES_KEY_BASE64_ALOG_0601);
                 return RSA.Decrypt_3DES(cipherBase64, key2);
             }
             catch
             {
                 return null;
             }
         }

         /// <summary>
         /// Only '+' is mapped, because '+' in a URL query is read as a space; '/' and '=' are left
         /// as they are.
         /// </summary>
         private static string _stdBase64ToMyUrlBase64(string s)
         {
             return s.Replace("+", ".");
         }

         /// <summary>
         /// The reverse mapping is lossless because standard Base64 never contains '.'.
         /// </summary>
         private static string _myUrlBase64ToStdBase64(string s) 
         {
             return s.Replace(".", "+");
         }

         /// <summary>
         /// A null or empty algo is treated as 0601, and an unknown algo returns an empty string
         /// without caching anything.
         /// </summary>
         private static string CreatePermissionRandomString(string algo,string cacheKeyword = "",int expireMinutes = 2)
         {
             if (string.IsNullOrEmpty(algo) || algo == PERMISSION_ALGO_3DES_RANDOM)
             {
                 string rand = _makeRandomString();
                 _addRndStrToMemoryCache(rand, cacheKeyword, expireMinutes);
                 byte[] key2 = Convert.FromBase64String(PERMISSION_3DES_KEY_BASE64_ALOG_0601);
                 // The rand string is encrypted using this 32-byte array passed by reference with
                 // flag true. The array's Base64 is then encrypted with the constant key with flag
                 // false. The two results are joined by '|' and carry no algorithm prefix.
                 byte[] iv = new byte[32];
                 string encryptedRand = RSA.Encrypt_3DES(rand, ref iv, true);
                 string key2_64 = RSA.Encrypt_3DES(Convert.ToBase64String(iv), ref key2, false);
                 return _stdBase64ToMyUrlBase64(key2_64) + "|" + _stdBase64ToMyUrlBase64(encryptedRand);
             }
             else if (algo == PERMISSION_ALGO_FORMS_ATUH)
             {
                 // Without an authenticated user, nothing is cached and an empty string is
                 // returned.
                 if (HttpContext.Current == null
                     || HttpContext.Current.User == null
                     || !HttpContext.Current.User.Identity.IsAuthenticated)
                 {
                     return string.Empty;
                 }
                 string rand = _makeRandomString();
                 // Putting the user name in the keyword ties the string to the user who requested
                 // it.
                 _addRndStrToMemoryCache(rand, HttpContext.Current.User.Identity.Name + "_" + cacheKeyword, expireMinutes);
                 return rand;
             }
             else if (algo == PERMISSION_ALGO_DEBUG)
             {
                 string rand = _makeRandomString();
                 _addRndStrToMemoryCache(rand, cacheKeyword, expireMinutes);
                 return rand;
             }
             return string.Empty;
         }

         /// <summary>
         /// Returns the algorithm code followed by the token, or empty for an unknown algo or for
         /// 0602 without an authenticated user. A null or empty algo falls back to 0601.
         /// </summary>
         private static string CreatePermissionKey(string algo, string cacheKeyword = "", int expireMinutes = 2)
         {
             if (string.IsNullOrEmpty(algo) || algo == PERMISSION_ALGO_3DES_RANDOM)
             {
                 string rand = _makeRandomString();
                 _addRndStrToMemoryCache(rand, cacheKeyword, expireMinutes);
                 byte[] key2 = Convert.FromBase64String(PERMISSION_3DES_KEY_BASE64_ALOG_0601);
                 // Only the 3DES ciphertext of the random string is returned, so
                 // ValidatePermissionKey can recover it with the same constant key.
                 string encryptedRand = RSA.Encrypt_3DES(rand, ref key2, false);
                 // The result looks like "0601" + Base64 with '+' replaced by '.'.
                 return PERMISSION_ALGO_3DES_RANDOM + _stdBase64ToMyUrlBase64(encryptedRand);
             }
             else if (algo == PERMISSION_ALGO_FORMS_ATUH)
             {
                 if (HttpContext.Current == null
                     || HttpContext.Current.User == null
                     || !HttpContext.Current.User.Identity.IsAuthenticated)
                 {
                     return string.Empty;
                 }
                 string rand = _makeRandomString();
                 _addRndStrToMemoryCache(rand, HttpContext.Current.User.Identity.Name + "_" + cacheKeyword, expireMinutes);
                 // For 0602 the GUID is returned in plain text; protection comes from binding the
                 // cache entry to the user name.
                 return algo + rand;
             }
             else if (algo == PERMISSION_ALGO_DEBUG)
             {
                 string rand = _makeRandomString();
                 _addRndStrToMemoryCache(rand, cacheKeyword, expireMinutes);
                 return algo + rand;
             }
             return string.Empty;
         }

         /// <summary>
         /// Null or empty keys fail at once. The matching branch strips the four-character prefix,
         /// recovers the random string and checks the cache under the same keyword used at
         /// creation.
         /// </summary>
         private static bool ValidatePermissionKey(string key,string cacheKeyword = "")
         {
             if (string.IsNullOrEmpty(key))
             {
                 return false;
             }

             if (key.StartsWith(PERMISSION_ALGO_3DES_RANDOM))
             {
                 string subKey = key.Substring(PERMISSION_ALGO_3DES_RANDOM.Length, key.Length - PERMISSION_ALGO_3DES_RANDOM.Length);
                 subKey = _myUrlBase64ToStdBase64(subKey);
                 // If decryption fails, rndStr is null, and string concatenation treats null as
                 // empty text in the cache lookup.
                 var rndStr = _decryptKeyStringAlgo0601(subKey);
                 return _rndStrExistsInCahce(rndStr,cacheKeyword);
             }
             else if (key.StartsWith(PERMISSION_ALGO_FORMS_ATUH))
             {
                 if (HttpContext.Current == null
                     || HttpContext.Current.User == null
                     || !HttpContext.Current.User.Identity.IsAuthenticated)
                 {
                     return false;
                 }
                 string subKey = key.Substring(PERMISSION_ALGO_FORMS_ATUH.Length, key.Length - PERMISSION_ALGO_FORMS_ATUH.Length);
                 // The lookup includes the current user name, so a 0602 key validates only in a
                 // request from the same authenticated user who created it.
                 return _rndStrExistsInCahce(subKey, HttpContext.Current.User.Identity.Name + "_" + cacheKeyword);
             }
             else if (key.StartsWith(PERMISSION_ALGO_DEBUG))
             {
                 string subKey = key.Substring(PERMISSION_ALGO_DEBUG.Length, key.Length - PERMISSION_ALGO_DEBUG.Length);
                 return _rndStrExistsInCahce(subKey, cacheKeyword);
             }


             // Keys without a known algorithm prefix, including the '|' format from
             // CreatePermissionRandomString, end up here and fail.
             return false;
         }
    }
}
