// Stand-in for the MvvmCross.Forms package (not served by NuGet): only what the wallet pages use.
using Xamarin.Forms;

namespace MvvmCross.Forms.Views
{
    /// <summary>A content page whose view model is its binding context.</summary>
    public class MvxContentPage<TViewModel> : ContentPage where TViewModel : class
    {
        public TViewModel ViewModel
        {
            get { return BindingContext as TViewModel; }
            set { BindingContext = value; }
        }
    }
}

namespace MvvmCross.Forms.Presenters.Attributes
{
    /// <summary>Where a page is shown in a master-detail page.</summary>
    public enum MasterDetailPosition
    {
        Detail
    }

    /// <summary>Tells the presenter to show a page in a master-detail page.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class MvxMasterDetailPagePresentationAttribute : System.Attribute
    {
        public MvxMasterDetailPagePresentationAttribute(MasterDetailPosition position)
        {
            Position = position;
        }

        public MasterDetailPosition Position { get; set; }

        public bool NoHistory { get; set; }
    }
}
