using System.Windows.Controls;

namespace _01B_DemoWindows
{
    /// <summary>
    /// Interaction logic for PageAbout.xaml
    /// </summary>
    public partial class PageAbout : Page
    {
        public PageAbout()
        {
            InitializeComponent();
        }
    }
}
