namespace Horizon.Recording.Common.Types
{
    public class UserToken
    {
        public string jwt { get; set; }
    }
}
