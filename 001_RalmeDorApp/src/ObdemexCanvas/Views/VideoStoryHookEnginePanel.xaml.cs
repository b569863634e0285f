using System;
using System.Windows.Controls;
using RalmeDor.Core.Obdemex.HookEngine;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Hook engine settings of a video-story card. The card is the DataContext; the controls bind
    /// into VideoStory.HookEngine.
    /// </summary>
    public partial class VideoStoryHookEnginePanel : UserControl
    {
        public VideoStoryHookEnginePanel()
        {
            InitializeComponent();
            ModeComboBox.ItemsSource = Enum.GetValues(typeof(HookMode));
            IntensityComboBox.ItemsSource = Enum.GetValues(typeof(HookIntensityPreference));
        }
    }
}
