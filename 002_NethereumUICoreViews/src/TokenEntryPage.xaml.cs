/*
 * MvvmCross page bound to TokenEntryViewModel, shown in the master-detail detail pane and, because
 * NoHistory is set, kept off the back stack.
 */
using MvvmCross.Forms.Views;
using MvvmCross.Forms.Presenters.Attributes;
using Nethereum.UI.Core.ViewModels;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;


namespace Nethereum.UI.Core.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [MvxMasterDetailPagePresentation(MasterDetailPosition.Detail, Position = MasterDetailPosition.Detail, NoHistory = true )]
    public partial class TokenEntryPage : MvxContentPage<TokenEntryViewModel>
    {
        public TokenEntryPage()
        {
            // Builds the controls declared in the compiled XAML.
            InitializeComponent();
        }
    }
}
