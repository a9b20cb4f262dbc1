/*
 * Holds a name and an avatar string, both set by the constructor and still settable afterwards.
 */
using Xamarin.Forms;

namespace Mind
{
    public class User
    {

        public string Name { get; set; }
        public string Avatar { get; set; }

        public User(string name, string avatar)
        {
            Name = name;
            Avatar = avatar;
        }
    }
}
