using Xamarin.Forms;

namespace Mind
{
    public partial class App : Application
    {
        /// <summary>The events server's calls, shared by every page.</summary>
        public static TodoItemManager TodoManager { get; set; }

        public static bool IsUserLoggedIn { get; set; }

        public App()
        {
            InitializeComponent();

            TodoManager = new TodoItemManager(new RestService());
            // LoginPage swaps itself for MainPage inside this navigation.
            MainPage = new NavigationPage(new LoginPage());
        }
    }
}
