/*
 * A flyout page whose detail shows the page for the menu item last picked. It starts on the first
 * item.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Mind
{
    /// <summary>The signed-in app: the MasterPage menu beside the page of the item last picked.</summary>
    public class MainPage : FlyoutPage
    {
        private readonly MasterPage _menu = new MasterPage();

        public MainPage()
        {
            Flyout = _menu;
            // Shows the first item before the handler is attached. First throws if the menu's list
            // is empty.
            Show(_menu.ListView.ItemsSource.Cast<MasterPageItem>().First());
            _menu.ListView.ItemSelected += OnItemSelected;
        }

        private void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is MasterPageItem item)
            {
                Show(item);
                // Clearing the selection lets the same item fire again; the resulting null
                // selection is ignored by the type check above.
                _menu.ListView.SelectedItem = null;
                IsPresented = false;
            }
        }

        /// <summary>
        /// Builds a new page each time through the type's parameterless constructor, so TargetType
        /// must be a Page that has one.
        /// </summary>
        private void Show(MasterPageItem item) =>
            Detail = new NavigationPage((Page)Activator.CreateInstance(item.TargetType));
    }
}
