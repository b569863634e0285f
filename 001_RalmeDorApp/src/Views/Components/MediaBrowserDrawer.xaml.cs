namespace RalmeDor.App.Views.Components
{
    public partial class MediaBrowserDrawer : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Kind of a single media entry; a filter value can be "All", which a single item never is.
        /// </summary>
        public enum MediaItemKind
        {
            Image,
            Video,
            Audio,
            Text,
            Effect
        }

        /// <summary>
        /// Filter choices for the browser: "All" plus one plural per item kind.
        /// </summary>
        private enum MediaFilterKind
        {
            All,
            Images,
            Videos,
            Audio,
            Text,
            Effects
        }
    }
}
