/*
 * Part of a WPF user control that edits a video story card. It resolves visual-guide keys to
 * on-screen elements and switches workspace tabs. It also holds the card's state: service
 * instances, sync timers, selection indexes, image caches, and the bindable collections and
 * strings for the narration-locked preview inspector. The constructor builds the XAML tree, runs
 * the feature initializers, then hooks load, unload and visibility events. Card and Story are both
 * read from the DataContext on every access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RalmeDor.App.Features.CreatorFlow;
using RalmeDor.App.Features.CreatorRecipes;
using RalmeDor.App.Features.ReadyToPost;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.App.Features.Story.Preview;
using RalmeDor.App.Services.Thumbnails;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Media.Sources;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryCardView : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a guide key to one of the card's named controls, or to the card itself for
        /// "CardSurface". The switch on a string matches exactly and is case-sensitive, so
        /// "storytab" gives null. Any unlisted key also gives null. Some keys share a target:
        /// "CardTopBar" and "PresetButton" both return PresetButton, and "Captions" and
        /// "CaptionBurn" both return CaptionBurnInCheckBox.
        /// </summary>
        public FrameworkElement? TryResolveVisualGuideTarget(string key)
        {
            return key switch
            {
                "CardSurface" => this,
                "WorkspaceTabs" => CreatorWorkspaceTabs,
                "StoryTab" => StoryWorkspaceTab,
                "ImagesTab" => ImagesWorkspaceTab,
                "VoiceTab" => VoiceWorkspaceTab,
                "StoryText" => StoryDisplayContainer,
                "CardTopBar" => PresetButton,
                "RecipeButton" => RecipeSpotlightButton,
                "VoiceButton" => HookPlannerButton,
                "PresetButton" => PresetButton,
                "ModeButton" => WizardModeButton,
                "CardGuideButton" => WizardGuideButton,
                "HelpButton" => RootHelpButton,
                "ImageDropZone" => MetaEmptyDropZone,
                "VideoMode" => RevealVideoModeRadio,
                "VideoDropZone" => RevealVideoEmptyDropZone,
                "CustomNarration" => CustomNarrationEnabledCheckBox,
                "CustomNarrationBrowse" => CustomNarrationBrowseButton,
                "AmbientAudio" => AmbientEnabledCheckBox,
                "AmbientBrowse" => AmbientBrowseButton,
                "Captions" => CaptionBurnInCheckBox,
                "CaptionBurn" => CaptionBurnInCheckBox,
                "CaptionSafe" => CaptionSafeZoneCheckBox,
                "CaptionStyle" => CaptionGlossaryTextBox,
                "ReadyToPost" => ReadyToPostPanel,
                "ReadyRender" => ReadyToPostRenderButton,
                "Preview" => PreviewWorkspace,
                _ => null
            };
        }

        /// <summary>
        /// Unlike TryResolveVisualGuideTarget, this matches keys without regard to case. "Images"
        /// and "Voice" select their tabs. Every other key, including null or empty, falls back to
        /// the Story tab.
        /// </summary>
        public void SelectVisualGuideTab(string key)
        {
            // If the tab control field is not set, the method leaves without changing anything.
            if (CreatorWorkspaceTabs is null) return;
            if (string.Equals(key, "Images", StringComparison.OrdinalIgnoreCase))
            {
                CreatorWorkspaceTabs.SelectedItem = ImagesWorkspaceTab;
                return;
            }
            if (string.Equals(key, "Voice", StringComparison.OrdinalIgnoreCase))
            {
                CreatorWorkspaceTabs.SelectedItem = VoiceWorkspaceTab;
                return;
            }
            CreatorWorkspaceTabs.SelectedItem = StoryWorkspaceTab;
        }

        /// <summary>
        /// Expression-bodied, so each access calls ForContext on whatever Serilog.Log.Logger is
        /// current at that moment.
        /// </summary>
        private static Serilog.ILogger Log => Serilog.Log.Logger.ForContext<VideoStoryCardView>();

        private readonly CreatorFlowCoordinator _creatorFlowCoordinator = new();
        private readonly StoryCardWizardController _wizardController = new();
        private readonly CreatorFlowSessionPersistence _creatorFlowSessions = new();
        private readonly CreatorFlowPresetRegistry _creatorFlowPresetRegistry = new();
        private readonly CreatorRecipeRegistry _creatorRecipeRegistry = new();
        private readonly CreatorRecipeApplyService _creatorRecipeApplyService = new();
        /// <summary>
        /// Starts empty so readers never get null.
        /// </summary>
        private string _creatorRecipeNotice = string.Empty;
        private readonly StoryCardPreviewFreshnessService _previewFreshnessService = new();
        private readonly StoryCardTranscriptReadinessBuilder _transcriptReadinessBuilder = new();
        private readonly StoryCardRecoveryService _recoveryService = new();
        /// <summary>
        /// Both start as fresh default instances, so they are never null before the first sync.
        /// </summary>
        private CreatorFlowSnapshot _creatorFlowSnapshot = new();
        private StoryCardGuidanceWizardState _wizardState = new();
        /// <summary>
        /// Ticks every 450 ms once started. A DispatcherTimer does not run until Start is called or
        /// IsEnabled is set to true.
        /// </summary>
        private readonly DispatcherTimer _wizardSyncTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
        private string _lastCreatorFlowSignature = string.Empty;
        private string _lastWizardSignature = string.Empty;
        private string _wizardUiInteractionStepKey = string.Empty;
        private bool _creatorRoadmapDrawerDockedToTop = true;
        /// <summary>
        /// Both caches use OrdinalIgnoreCase, so keys that differ only in letter case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ImageSource> _metamorphosisThumbCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ImageSource> _metamorphosisZoomCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 lies outside every valid list index. It stands for no selected image and no drag in
        /// progress.
        /// </summary>
        private int _selectedMetamorphosisImageIndex = -1;
        private int _metamorphosisDragSourceIndex = -1;
        private readonly StoryPreviewInspectorBuilder _nlrsInspectorBuilder = new();
        /// <summary>
        /// DateTime.MinValue is earlier than any real UTC timestamp.
        /// </summary>
        private DateTime _lastNlrsRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Starts at 1 rather than 0, so the scrub range is nonzero before any preview exists.
        /// </summary>
        private double _nlrsScrubMaximum = 1d;

        /// <summary>
        /// These are get-only and are never replaced, so bindings stay attached. The UI follows
        /// them through collection-change notifications.
        /// </summary>
        public ObservableCollection<StoryPreviewZoneStripItem> NlrsZoneStrip { get; } = new();
        public ObservableCollection<StoryPreviewImageStateItem> NlrsImageStateStrip { get; } = new();
        public ObservableCollection<StoryPreviewWarningItem> NlrsWarningList { get; } = new();
        public ObservableCollection<StoryDiagnosticIssueItem> NlrsDiagnosticIssues { get; } = new();
        public ObservableCollection<StoryDiagnosticActionItem> NlrsDiagnosticActions { get; } = new();

        /// <summary>
        /// The defaults below are the waiting-state texts shown until the inspector fills them in.
        /// The setters are private, so only this class changes them.
        /// </summary>
        public string NlrsDiagnosticReadinessTitle { get; private set; } = "Timing diagnostics waiting for NLRS";
        public string NlrsDiagnosticReadinessDetail { get; private set; } = "The panel will show creator-facing fixes as soon as the story is eligible.";
        public string NlrsDiagnosticReadinessBadge { get; private set; } = "Waiting";
        /// <summary>
        /// A hex color string in #AARRGGBB form, which WPF can convert to a brush.
        /// </summary>
        public string NlrsDiagnosticReadinessAccent { get; private set; } = "#FFFFD27A";
        /// <summary>
        /// The counts text starts at zero, in line with the empty issue and action collections.
        /// </summary>
        public string NlrsDiagnosticCountsText { get; private set; } = "0 issues • 0 actions";
        public string NlrsDiagnosticPrimaryActionTitle { get; private set; } = "What to do first";
        public string NlrsDiagnosticPrimaryActionText { get; private set; } = "Enable NLRS inputs and the panel will surface timing actions.";
        public string NlrsStatusTitle { get; private set; } = "Narration-locked preview is waiting for valid inputs";
        public string NlrsStatusDetail { get; private set; } = "Enable Beat Markers + Metamorphosis to unlock the story inspector.";
        public string NlrsScoreText { get; private set; } = "Timing score unavailable";
        public string NlrsPayoffUnlockText { get; private set; } = "Image C full unlock unavailable";
        public string NlrsSummaryText { get; private set; } = "Finish the setup and the preview will explain the timing.";
        public string NlrsScrubTimeText { get; private set; } = "0.0s";
        public string NlrsScrubZoneText { get; private set; } = "Zone unavailable";
        public string NlrsScrubImageStateText { get; private set; } = "Reveal states unavailable";
        public string NlrsScrubCapText { get; private set; } = "Visibility caps unavailable";
        public string NlrsScrubGuidanceText { get; private set; } = "Enable Beat Markers + Metamorphosis to unlock the narration inspector.";
        public string NlrsPreviewSourceText { get; private set; } = "Preview source • none";
        public string NlrsTransportStateText { get; private set; } = "Generate a preview clip to unlock transport.";
        public string NlrsFooterHintText { get; private set; } = "Plan the hook, then press Play to build a story preview clip.";
        /// <summary>
        /// Starts as "Waiting", the same as the diagnostics badge, and uses the same accent color.
        /// </summary>
        public string NlrsInspectorStateBadge { get; private set; } = "Waiting";
        public string NlrsInspectorStateAccent { get; private set; } = "#FFFFD27A";

        private readonly ReadyToPostCheckService _readyToPostCheckService = new();
        /// <summary>
        /// Runs at a slower 650 ms interval than the wizard sync timer. Like that timer, it does
        /// nothing until started.
        /// </summary>
        private readonly DispatcherTimer _readyToPostSyncTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
        /// <summary>
        /// Starts as ReadyToPostResult.Empty rather than null, so code that reads it needs no null
        /// check.
        /// </summary>
        private ReadyToPostResult _readyToPostResult = ReadyToPostResult.Empty;
        private string _lastReadyToPostSignature = string.Empty;
        private readonly Dictionary<string, ImageSource> _revealVideoThumbCache = new(StringComparer.OrdinalIgnoreCase);
        private int _selectedRevealVideoIndex = -1;
        private int _revealVideoDragSourceIndex = -1;
        /// <summary>
        /// Each control instance creates its own source provider, thumbnail service and prober
        /// here. Nothing here shares them between cards.
        /// </summary>
        private readonly ISourceProvider _sources = new BasicSourceProvider();
        private readonly VideoThumbnailService _thumbnails = new();
        /// <summary>
        /// -1 stands for no clip selected, the same convention as the image and reveal-video
        /// indexes.
        /// </summary>
        private int _selectedClipIndex = -1;
        private readonly SourceMediaProber _rawProber = new();

        /// <summary>
        /// A get-only collection, so a binding to EditorLines keeps pointing at the same instance.
        /// </summary>
        public ObservableCollection<VideoStoryLineData> EditorLines { get; } = new();

        private string _nlrsScrubPhaseText = string.Empty;

        /// <summary>
        /// InitializeComponent must run first, because the initializers and the guide lookups use
        /// the named XAML elements it creates. Loaded and Unloaded each get two handlers, which run
        /// in the order they are subscribed.
        /// </summary>
        public VideoStoryCardView()
        {
            InitializeComponent();
            InitializeNlrsInspector();
            InitializeCreatorFlowSync();
            InitializeWizardButtons();
            InitializeReadyToPostCheck();
            InitializeWorkspaceTabTracking();
            Loaded += OnLoaded;
            Loaded += OnGuideStateLoaded;
            Unloaded += OnUnloaded;
            Unloaded += OnGuideStateUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }

        /// <summary>
        /// Null whenever DataContext is not a ObdemexCardData. Story is then null too.
        /// </summary>
        private ObdemexCardData? Card => DataContext as ObdemexCardData;

        /// <summary>
        /// Also null when the card exists but its VideoStory is null.
        /// </summary>
        private VideoStoryCardData? Story => Card?.VideoStory;

        public string NlrsScrubPhaseText
        {
            get => _nlrsScrubPhaseText;
            // Compares with ordinal string equality and writes the backing field only when the
            // value actually changes.
            set
            {
                if (_nlrsScrubPhaseText != value)
                {
                    _nlrsScrubPhaseText = value;
                }
            }
        }
    }
}
