using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DSASharedCore.Controllers
{
    public static class SecurityController
    {
        /// <summary>
        /// The SHA-256 of a file as lower-case hex, the form the backend gives package hashes in.
        /// </summary>
        public static string CalculateFileHash(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(stream))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
