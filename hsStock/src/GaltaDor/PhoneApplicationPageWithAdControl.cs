/*
 * Page base type derived from PhoneApplicationPage, adding nothing; MainPage and AddStock use it.
 */
using System.Windows;
using Microsoft.Phone.Controls;
using hsStock;
using Microsoft.Advertising.Mobile.UI;

namespace GaltaDor
{
    public class PhoneApplicationPageWithAdControl : PhoneApplicationPage
    {
        public PhoneApplicationPageWithAdControl()
        {
        }
    }
}
