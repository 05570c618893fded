/*
 * LoginCode values reuse HTTP status numbers as the result codes LoginAsync returns; LoginModel is
 * serialized to JSON as the login request body.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;

namespace SyreVex.Models
{
    public static class LoginCode
    {
        public const int Success = 200;
        public const int Error = 400;
        public const int Challenge = 401;
    }

    public class LoginModel
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public bool RememberMe { get; set; }
    }
}
