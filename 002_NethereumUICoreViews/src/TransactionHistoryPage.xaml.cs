/*
 * MvvmCross page bound to TransactionHistoryViewModel; it fills the detail pane of the
 * master-detail layout and is left off the back stack.
 */
using MvvmCross.Forms.Views;
using Nethereum.UI.Core.ViewModels;
using MvvmCross.Forms.Presenters.Attributes;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace Nethereum.UI.Core.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, Position = MasterDetailPosition.Detail, NoHistory = true)]
    public partial class TransactionHistoryPage : MvxContentPage<TransactionHistoryViewModel>
    {
        public TransactionHistoryPage()
        {
            // Creates the XAML-declared elements, so code must not touch them before this call.
            InitializeComponent();
        }
    }
}
