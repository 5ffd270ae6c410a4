/*
 * Code-behind for a Xamarin.Forms page bound to AccountBalanceSummaryViewModel, which MvvmCross
 * shows in the detail pane of a master-detail layout and keeps in navigation history.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using ReactiveUI;
using System.Reactive;
using MvvmCross.Forms.Views;
using Nethereum.UI.Core.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using System.Reactive.Linq;

namespace Nethereum.UI.Core.Views
{
    [MvxMasterDetailPagePresentation(MvvmCross.Forms.Presenters.Attributes.MasterDetailPosition.Detail, NoHistory = false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountBalanceSummaryPage : MvxContentPage<AccountBalanceSummaryViewModel>
    {

        public AccountBalanceSummaryPage()
        {
            // Builds the page from its compiled XAML, so the page is empty without it.
            InitializeComponent();
        }
    }
}
