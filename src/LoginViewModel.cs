namespace Horizon.Recording.Common.Credential
{
    public class LoginViewModel
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
