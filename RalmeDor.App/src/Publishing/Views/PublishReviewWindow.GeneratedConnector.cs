/*
 * Connects the publish review window's markup to its code-behind. The XAML loader calls Connect
 * with a numeric id and the matching object, once for each element that has a name or an event
 * hookup. Each case does one or both of two things: it stores the object in a field so code-behind
 * can reach it by name, or it subscribes one of the window's handlers to its events. Many controls
 * share a handler; for example, every metadata text box, combo box and checkbox reports to one of
 * the OnEditor handlers, so those handlers must use the sender to tell their sources apart. The
 * window's own lifetime events, the draggable layout cards, the channel badge and the upload,
 * export, copy and account buttons are all hooked up the same way.
 */
namespace RalmeDor.App.Publishing.Views;

public partial class PublishReviewWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
    /// <summary>
    /// Connect is an explicit interface implementation, so it can only be called through an
    /// IComponentConnector reference. EditorBrowsable keeps it out of IntelliSense, and
    /// DebuggerNonUserCode lets the debugger step over it. Every cast below is a direct cast, so an
    /// object of the wrong type for an id throws InvalidCastException rather than yielding null.
    /// Every event line uses +=, so calling Connect twice with the same id subscribes the handler
    /// twice.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode, System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "9.0.17.0"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        // Each case ends in return, so a matched id never reaches the assignment after the switch.
        // For example, id 14 stores its Border in WindowChromeBorder and leaves at once.
        switch (connectionId) {
        // Id 1 is the window itself, cast back to its own type. Loaded fires once the window is
        // laid out, SizeChanged fires on every resize, and Closed fires after the window has
        // closed. Closed uses the plain EventHandler signature rather than a routed one.
        case 1:
            ((RalmeDor.App.Publishing.Views.PublishReviewWindow)target).Loaded += new System.Windows.RoutedEventHandler(this.OnLayoutWindowLoaded);
            ((RalmeDor.App.Publishing.Views.PublishReviewWindow)target).Closed += new System.EventHandler(this.OnLayoutWindowClosed);
            ((RalmeDor.App.Publishing.Views.PublishReviewWindow)target).SizeChanged += new System.Windows.SizeChangedEventHandler(this.OnLayoutWindowSizeChanged);
            return;
        case 2:
            // Cases that only assign a field publish the element to code-behind and attach no
            // events. Whatever updates these borders and text blocks has to write to them through
            // the field.
            this.WindowChromeBorder = ((System.Windows.Controls.Border)(target));
            return;
        case 3:
            this.TxtLayoutHint = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 4:
            this.TxtTemplateState = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 5:
            this.TxtPublishTarget = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 6:
            this.TxtDraftState = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 7:
            // The menu button and the customize item are kept as fields as well as wired. The
            // items at ids 9 and 10 are wired only, so code can reach them solely through the
            // sender of their Click.
            this.BtnLayoutMenu = ((System.Windows.Controls.Button)(target));
            this.BtnLayoutMenu.Click += new System.Windows.RoutedEventHandler(this.OnLayoutMenuButtonClick);
            return;
        case 8:
            this.MenuCustomizeLayout = ((System.Windows.Controls.MenuItem)(target));
            this.MenuCustomizeLayout.Click += new System.Windows.RoutedEventHandler(this.OnCustomizeLayoutClick);
            return;
        case 9:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnAutoFitLayoutClick);
            return;
        case 10:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnResetLayoutClick);
            return;
        // Ids 11 to 14 are four menu items with no fields, and all four run OnLayoutPresetClick.
        // That handler therefore has only the sender to tell which preset was chosen.
        case 11:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLayoutPresetClick);
            return;
        case 12:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLayoutPresetClick);
            return;
        case 13:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLayoutPresetClick);
            return;
        case 14:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OnLayoutPresetClick);
            return;
        case 15:
            // Ids 15 to 18 expose the main grid and its three column definitions. Holding the
            // ColumnDefinition objects themselves lets code-behind read or set each column's Width
            // directly instead of searching the grid's collection.
            this.MainContentGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 16:
            this.LeftColumnDefinition = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 17:
            this.MainColumnSplitterDefinition = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 18:
            this.RightColumnDefinition = ((System.Windows.Controls.ColumnDefinition)(target));
            return;
        case 19:
            this.LeftCardsGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 20:
            // The left grid's four row definitions are kept one by one, like the columns, so each
            // row's Height can be addressed on its own.
            this.RowVideoDetails = ((System.Windows.Controls.RowDefinition)(target));
            return;
        case 21:
            this.RowThumbnail = ((System.Windows.Controls.RowDefinition)(target));
            return;
        case 22:
            this.RowYouTube = ((System.Windows.Controls.RowDefinition)(target));
            return;
        case 23:
            this.RowScheduling = ((System.Windows.Controls.RowDefinition)(target));
            return;
        case 24:
            // This card gets the four-handler set it shares with ids 87, 92 and 139: press, move,
            // release and MouseLeave all go to the common OnLayoutCard handlers. Since those
            // handlers serve several cards, they must work from the sender rather than from a
            // fixed field.
            this.CardVideoDetails = ((System.Windows.Controls.Border)(target));
            this.CardVideoDetails.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonDown);
            this.CardVideoDetails.MouseMove += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseMove);
            this.CardVideoDetails.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonUp);
            this.CardVideoDetails.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseLeave);
            return;
        case 25:
            // Ids 25 to 27 send all three template buttons to OnTemplateClick. The fields make
            // each button addressable by name, and the handler learns which one fired from the
            // sender.
            this.BtnTemplateStory = ((System.Windows.Controls.Button)(target));
            this.BtnTemplateStory.Click += new System.Windows.RoutedEventHandler(this.OnTemplateClick);
            return;
        case 26:
            this.BtnTemplateFact = ((System.Windows.Controls.Button)(target));
            this.BtnTemplateFact.Click += new System.Windows.RoutedEventHandler(this.OnTemplateClick);
            return;
        case 27:
            this.BtnTemplateRanking = ((System.Windows.Controls.Button)(target));
            this.BtnTemplateRanking.Click += new System.Windows.RoutedEventHandler(this.OnTemplateClick);
            return;
        case 28:
            // The three title suggestion buttons, ids 28 to 30, share OnUseTitleSuggestionClick
            // the same way the template buttons share their handler.
            this.BtnTitle1 = ((System.Windows.Controls.Button)(target));
            this.BtnTitle1.Click += new System.Windows.RoutedEventHandler(this.OnUseTitleSuggestionClick);
            return;
        case 29:
            this.BtnTitle2 = ((System.Windows.Controls.Button)(target));
            this.BtnTitle2.Click += new System.Windows.RoutedEventHandler(this.OnUseTitleSuggestionClick);
            return;
        case 30:
            this.BtnTitle3 = ((System.Windows.Controls.Button)(target));
            this.BtnTitle3.Click += new System.Windows.RoutedEventHandler(this.OnUseTitleSuggestionClick);
            return;
        case 31:
            // OnEditorTextChanged handles the title, description, tags, TikTok caption (id 81) and
            // schedule time (id 90). TextChanged also fires when code assigns Text, so filling
            // these boxes from code runs the handler once per assignment, just as typing runs it
            // once per keystroke.
            this.TxtTitle = ((System.Windows.Controls.TextBox)(target));
            this.TxtTitle.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnEditorTextChanged);
            return;
        case 32:
            this.TxtTitleHealth = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 33:
            this.TxtDescription = ((System.Windows.Controls.TextBox)(target));
            this.TxtDescription.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnEditorTextChanged);
            return;
        case 34:
            this.TxtTags = ((System.Windows.Controls.TextBox)(target));
            this.TxtTags.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnEditorTextChanged);
            return;
        case 35:
            // Language, visibility, category (66), playlist (67), related video (68) and TikTok
            // privacy (82) share OnEditorSelectionChanged. SelectionChanged also fires when code
            // sets SelectedItem or SelectedIndex, so populating or resetting these combo boxes
            // from code runs the handler too.
            this.CboLanguage = ((System.Windows.Controls.ComboBox)(target));
            this.CboLanguage.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnEditorSelectionChanged);
            return;
        case 36:
            this.CboVisibility = ((System.Windows.Controls.ComboBox)(target));
            this.CboVisibility.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnEditorSelectionChanged);
            return;
        case 37:
            // The same handler is subscribed to both Checked and Unchecked, because a CheckBox
            // raises only one of them per toggle. Without the Unchecked line, clearing the box
            // would go unnoticed. Ids 38, 55, 69 to 72, 74 and 83 to 86 follow the same pattern
            // with OnEditorCheckedChanged.
            this.ChkMadeForKids = ((System.Windows.Controls.CheckBox)(target));
            this.ChkMadeForKids.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkMadeForKids.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 38:
            this.ChkUploadCaptions = ((System.Windows.Controls.CheckBox)(target));
            this.ChkUploadCaptions.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkUploadCaptions.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 39:
            // The thumbnail preview border, the status text and the candidate list (ids 39 to 41)
            // carry no events. The ItemsControl fields at ids 41 and 52 are how code-behind
            // reaches the items each list shows.
            this.CardThumbnailPreview = ((System.Windows.Controls.Border)(target));
            return;
        case 40:
            this.TxtThumbnailBrowserStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 41:
            this.ThumbnailCandidateItems = ((System.Windows.Controls.ItemsControl)(target));
            return;
        // The publish pack export is wired from three unnamed buttons, ids 43, 104 and 156, all
        // going to OnExportPublishPackClick. That one handler serves every export entry point and
        // cannot assume which button was pressed.
        case 43:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExportPublishPackClick);
            return;
        case 44:
            // This button is kept as a field as well as wired, so code-behind can address it by
            // name, unlike the unnamed buttons around it.
            this.BtnOpenRecommendedThumbnail = ((System.Windows.Controls.Button)(target));
            this.BtnOpenRecommendedThumbnail.Click += new System.Windows.RoutedEventHandler(this.OnOpenRecommendedThumbnailClick);
            return;
        // Opening the thumbnail folder is reachable from this unnamed button and from
        // BtnOpenThumbnailFolder at id 107. Both go to OnOpenThumbnailFolderClick.
        case 45:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenThumbnailFolderClick);
            return;
        case 46:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnPickThumbnailClick);
            return;
        case 47:
            // The generate, reroll and export finisher buttons (ids 47, 48 and 50) each have their
            // own handler and their own field.
            this.BtnGenerateThumbnailFinisher = ((System.Windows.Controls.Button)(target));
            this.BtnGenerateThumbnailFinisher.Click += new System.Windows.RoutedEventHandler(this.OnGenerateThumbnailFinisherClick);
            return;
        case 48:
            this.BtnRerollThumbnailFinisher = ((System.Windows.Controls.Button)(target));
            this.BtnRerollThumbnailFinisher.Click += new System.Windows.RoutedEventHandler(this.OnRerollThumbnailFinisherClick);
            return;
        case 49:
            // No TextChanged handler is attached to the hook override box, unlike the editor text
            // boxes, so typing in it does not run OnEditorTextChanged. Its value is only available
            // by reading the field.
            this.TxtThumbnailHookOverride = ((System.Windows.Controls.TextBox)(target));
            return;
        case 50:
            this.BtnExportThumbnailFinisherPack = ((System.Windows.Controls.Button)(target));
            this.BtnExportThumbnailFinisherPack.Click += new System.Windows.RoutedEventHandler(this.OnExportThumbnailFinisherPackClick);
            return;
        case 51:
            this.TxtThumbnailFinisherStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 52:
            this.ThumbnailFinisherItems = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 54:
            // The channel badge shares the press, move and release handlers with the layout cards.
            // Its MouseLeave, however, goes to OnChannelBadgeMouseLeave instead of
            // OnLayoutCardMouseLeave, paired with its own MouseEnter. Leaving the badge therefore
            // never runs the card leave handler.
            this.ChannelBadge = ((System.Windows.Controls.Border)(target));
            this.ChannelBadge.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonDown);
            this.ChannelBadge.MouseMove += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseMove);
            this.ChannelBadge.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonUp);
            this.ChannelBadge.MouseEnter += new System.Windows.Input.MouseEventHandler(this.OnChannelBadgeMouseEnter);
            this.ChannelBadge.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnChannelBadgeMouseLeave);
            return;
        case 55:
            this.ChkTargetYouTube = ((System.Windows.Controls.CheckBox)(target));
            this.ChkTargetYouTube.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkTargetYouTube.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 56:
            // Ids 56, 57 and 59 to 61 are channel status text blocks exposed without events.
            this.TxtChannelState = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 57:
            this.TxtChannelHint = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 58:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenYouTubeTesterDiscordClick);
            return;
        case 59:
            this.TxtChannelPermissions = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 60:
            this.TxtChannelStorage = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 61:
            this.TxtActiveUploadChannelLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 62:
            // Channel selection has its own handler rather than the shared editor one, so changing
            // the active upload channel follows a separate path from metadata edits.
            this.CboYouTubeChannels = ((System.Windows.Controls.ComboBox)(target));
            this.CboYouTubeChannels.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnYouTubeChannelSelectionChanged);
            return;
        case 63:
            // Connect, add and disconnect (ids 63 to 65) are each kept as a field besides being
            // wired to a dedicated Click handler.
            this.BtnConnectYouTube = ((System.Windows.Controls.Button)(target));
            this.BtnConnectYouTube.Click += new System.Windows.RoutedEventHandler(this.OnConnectYouTubeClick);
            return;
        case 64:
            this.BtnAddYouTubeChannel = ((System.Windows.Controls.Button)(target));
            this.BtnAddYouTubeChannel.Click += new System.Windows.RoutedEventHandler(this.OnAddYouTubeChannelClick);
            return;
        case 65:
            this.BtnDisconnectChannel = ((System.Windows.Controls.Button)(target));
            this.BtnDisconnectChannel.Click += new System.Windows.RoutedEventHandler(this.OnDisconnectChannelClick);
            return;
        case 66:
            this.CboCategory = ((System.Windows.Controls.ComboBox)(target));
            this.CboCategory.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnEditorSelectionChanged);
            return;
        case 67:
            this.CboPlaylist = ((System.Windows.Controls.ComboBox)(target));
            this.CboPlaylist.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnEditorSelectionChanged);
            return;
        case 68:
            this.CboRelatedVideo = ((System.Windows.Controls.ComboBox)(target));
            this.CboRelatedVideo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnEditorSelectionChanged);
            return;
        case 69:
            this.ChkContainsSyntheticMedia = ((System.Windows.Controls.CheckBox)(target));
            this.ChkContainsSyntheticMedia.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkContainsSyntheticMedia.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 70:
            this.ChkPaidProductPlacement = ((System.Windows.Controls.CheckBox)(target));
            this.ChkPaidProductPlacement.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkPaidProductPlacement.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 71:
            this.ChkAllowEmbedding = ((System.Windows.Controls.CheckBox)(target));
            this.ChkAllowEmbedding.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkAllowEmbedding.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 72:
            this.ChkPublicStatsViewable = ((System.Windows.Controls.CheckBox)(target));
            this.ChkPublicStatsViewable.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkPublicStatsViewable.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 73:
            // The two TikTok grids, ids 73 and 80, carry no events. Exposing them lets code-behind
            // act on each group of TikTok controls as a whole.
            this.TikTokConnectionPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 74:
            this.ChkTargetTikTok = ((System.Windows.Controls.CheckBox)(target));
            this.ChkTargetTikTok.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkTargetTikTok.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 75:
            this.TxtTikTokState = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 76:
            this.TxtTikTokHint = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 77:
            // TikTok connect, refresh and disconnect (ids 77 to 79) each get a dedicated handler
            // and a field, mirroring the YouTube account buttons.
            this.BtnConnectTikTok = ((System.Windows.Controls.Button)(target));
            this.BtnConnectTikTok.Click += new System.Windows.RoutedEventHandler(this.OnConnectTikTokClick);
            return;
        case 78:
            this.BtnRefreshTikTok = ((System.Windows.Controls.Button)(target));
            this.BtnRefreshTikTok.Click += new System.Windows.RoutedEventHandler(this.OnRefreshTikTokClick);
            return;
        case 79:
            this.BtnDisconnectTikTok = ((System.Windows.Controls.Button)(target));
            this.BtnDisconnectTikTok.Click += new System.Windows.RoutedEventHandler(this.OnDisconnectTikTokClick);
            return;
        case 80:
            this.TikTokOptionsPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 81:
            this.TxtTikTokCaption = ((System.Windows.Controls.TextBox)(target));
            this.TxtTikTokCaption.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnEditorTextChanged);
            return;
        case 82:
            this.CboTikTokPrivacy = ((System.Windows.Controls.ComboBox)(target));
            this.CboTikTokPrivacy.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnEditorSelectionChanged);
            return;
        case 83:
            this.ChkTikTokComments = ((System.Windows.Controls.CheckBox)(target));
            this.ChkTikTokComments.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkTikTokComments.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 84:
            this.ChkTikTokDuet = ((System.Windows.Controls.CheckBox)(target));
            this.ChkTikTokDuet.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkTikTokDuet.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 85:
            this.ChkTikTokStitch = ((System.Windows.Controls.CheckBox)(target));
            this.ChkTikTokStitch.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkTikTokStitch.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 86:
            this.ChkTikTokAiGenerated = ((System.Windows.Controls.CheckBox)(target));
            this.ChkTikTokAiGenerated.Checked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            this.ChkTikTokAiGenerated.Unchecked += new System.Windows.RoutedEventHandler(this.OnEditorCheckedChanged);
            return;
        case 87:
            // The scheduling card is the second of the four cards wired to the shared OnLayoutCard
            // press, move, release and leave handlers.
            this.CardScheduling = ((System.Windows.Controls.Border)(target));
            this.CardScheduling.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonDown);
            this.CardScheduling.MouseMove += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseMove);
            this.CardScheduling.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonUp);
            this.CardScheduling.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseLeave);
            return;
        case 88:
            // ChkSchedule is the only checkbox whose Checked and Unchecked go to
            // OnScheduleCheckedChanged instead of OnEditorCheckedChanged, so turning scheduling on
            // or off takes its own path.
            this.ChkSchedule = ((System.Windows.Controls.CheckBox)(target));
            this.ChkSchedule.Checked += new System.Windows.RoutedEventHandler(this.OnScheduleCheckedChanged);
            this.ChkSchedule.Unchecked += new System.Windows.RoutedEventHandler(this.OnScheduleCheckedChanged);
            return;
        case 89:
            // The date picker reports through OnEditorSelectedDateChanged with an EventHandler of
            // SelectionChangedEventArgs, because DatePicker.SelectedDateChanged is declared with
            // that type. It fires both when the user picks a date and when code assigns
            // SelectedDate.
            this.DpSchedule = ((System.Windows.Controls.DatePicker)(target));
            this.DpSchedule.SelectedDateChanged += new System.EventHandler<System.Windows.Controls.SelectionChangedEventArgs>(this.OnEditorSelectedDateChanged);
            return;
        case 90:
            // The schedule is split across two controls: the date comes from the picker at id 89,
            // and the time is typed free-form here, feeding the shared text handler.
            this.TxtScheduleTime = ((System.Windows.Controls.TextBox)(target));
            this.TxtScheduleTime.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OnEditorTextChanged);
            return;
        case 91:
            this.TxtScheduleSuggestion = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 92:
            // The ready checklist card is the third card wired to the shared layout card handlers.
            this.CardReadyChecklist = ((System.Windows.Controls.Border)(target));
            this.CardReadyChecklist.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonDown);
            this.CardReadyChecklist.MouseMove += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseMove);
            this.CardReadyChecklist.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonUp);
            this.CardReadyChecklist.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseLeave);
            return;
        case 93:
            this.TxtReadySummary = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 94:
            this.TxtUploadModeHint = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 95:
            // The glow Ellipse, the score text blocks and the four pack metric text blocks (ids 95
            // to 101) are display-only fields with no events.
            this.ReadyGlowPulse = ((System.Windows.Shapes.Ellipse)(target));
            return;
        case 96:
            this.TxtReadyScoreValue = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 97:
            this.TxtReadyScoreLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 98:
            this.TxtPackMetricVideo = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 99:
            this.TxtPackMetricCaptions = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 100:
            this.TxtPackMetricThumbnail = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 101:
            this.TxtPackMetricFiles = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 102:
            // The checklist list box, like the warnings list at id 152, has no selection handler
            // attached, so selecting an entry runs nothing wired here.
            this.LstChecklist = ((System.Windows.Controls.ListBox)(target));
            return;
        case 103:
            this.TxtUploadPackStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 104:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExportPublishPackClick);
            return;
        case 105:
            this.TxtUploadPackPath = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 106:
            // The upload pack, thumbnail folder, video file, video folder and YouTube Studio
            // buttons (ids 106 to 110) are each stored and given their own Click handler.
            this.BtnOpenUploadPack = ((System.Windows.Controls.Button)(target));
            this.BtnOpenUploadPack.Click += new System.Windows.RoutedEventHandler(this.OnOpenUploadPackClick);
            return;
        case 107:
            this.BtnOpenThumbnailFolder = ((System.Windows.Controls.Button)(target));
            this.BtnOpenThumbnailFolder.Click += new System.Windows.RoutedEventHandler(this.OnOpenThumbnailFolderClick);
            return;
        case 108:
            this.BtnOpenVideoFile = ((System.Windows.Controls.Button)(target));
            this.BtnOpenVideoFile.Click += new System.Windows.RoutedEventHandler(this.OnOpenVideoFileClick);
            return;
        case 109:
            this.BtnOpenVideoFolder = ((System.Windows.Controls.Button)(target));
            this.BtnOpenVideoFolder.Click += new System.Windows.RoutedEventHandler(this.OnOpenVideoFolderClick);
            return;
        case 110:
            this.BtnOpenYouTubeStudio = ((System.Windows.Controls.Button)(target));
            this.BtnOpenYouTubeStudio.Click += new System.Windows.RoutedEventHandler(this.OnOpenYouTubeStudioClick);
            return;
        case 111:
            // The copy buttons, ids 111 to 116, each have a separate handler rather than sharing
            // one, so each copy action is handled on its own path.
            this.BtnCopyTitle = ((System.Windows.Controls.Button)(target));
            this.BtnCopyTitle.Click += new System.Windows.RoutedEventHandler(this.OnCopyTitleClick);
            return;
        case 112:
            this.BtnCopyDescription = ((System.Windows.Controls.Button)(target));
            this.BtnCopyDescription.Click += new System.Windows.RoutedEventHandler(this.OnCopyDescriptionClick);
            return;
        case 113:
            this.BtnCopyTags = ((System.Windows.Controls.Button)(target));
            this.BtnCopyTags.Click += new System.Windows.RoutedEventHandler(this.OnCopyTagsClick);
            return;
        case 114:
            this.BtnCopyHashtags = ((System.Windows.Controls.Button)(target));
            this.BtnCopyHashtags.Click += new System.Windows.RoutedEventHandler(this.OnCopyHashtagsClick);
            return;
        case 115:
            this.BtnCopyYouTubeFields = ((System.Windows.Controls.Button)(target));
            this.BtnCopyYouTubeFields.Click += new System.Windows.RoutedEventHandler(this.OnCopyYouTubeFieldsClick);
            return;
        case 116:
            this.BtnCopyDiscordPromo = ((System.Windows.Controls.Button)(target));
            this.BtnCopyDiscordPromo.Click += new System.Windows.RoutedEventHandler(this.OnCopyDiscordPromoClick);
            return;
        case 117:
            // The reburn captions button is stored as a field and wired to OnReburnCaptionsClick.
            this.BtnReburnCaptions = ((System.Windows.Controls.Button)(target));
            this.BtnReburnCaptions.Click += new System.Windows.RoutedEventHandler(this.OnReburnCaptionsClick);
            return;
        case 118:
            // The copy feedback badge and its text (ids 118 and 119) are exposed without events.
            this.CopyFeedbackBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 119:
            this.TxtCopyFeedback = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 120:
            this.TxtYouTubeCardStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 121:
            this.TxtShortFormCardStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 122:
            this.TxtLocalTrust = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 123:
            // The right grid and its two row definitions (ids 123 to 125) are exposed the same way
            // as the left grid's rows.
            this.RightCardsGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 124:
            this.RowReadyChecklist = ((System.Windows.Controls.RowDefinition)(target));
            return;
        case 125:
            this.RowUploadStatus = ((System.Windows.Controls.RowDefinition)(target));
            return;
        case 126:
            // The preview MediaElement reports success through MediaOpened and failure through
            // MediaFailed, whose ExceptionRoutedEventArgs carries the error. These are the only
            // media events subscribed here.
            this.PreviewPlayer = ((System.Windows.Controls.MediaElement)(target));
            this.PreviewPlayer.MediaOpened += new System.Windows.RoutedEventHandler(this.OnPreviewMediaOpened);
            this.PreviewPlayer.MediaFailed += new System.EventHandler<System.Windows.ExceptionRoutedEventArgs>(this.OnPreviewMediaFailed);
            return;
        case 127:
            this.ImgThumbnailCandidate = ((System.Windows.Controls.Image)(target));
            return;
        case 128:
            // The two fallback text blocks and the thumbnail status texts (ids 128 to 131) are
            // plain display fields.
            this.TxtPreviewFallback = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 129:
            this.TxtThumbnailFallback = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 130:
            this.TxtThumbnailStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 131:
            this.TxtFirstImpressionHint = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 132:
            // The mock upload title, meta, description and tags blocks (ids 132 to 135) carry no
            // events of their own.
            this.TxtUploadMockTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 133:
            this.TxtUploadMockMeta = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 134:
            this.TxtUploadMockDescription = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 135:
            this.TxtUploadMockTags = ((System.Windows.Controls.TextBlock)(target));
            return;
        // Ids 136 and 137 are unnamed buttons that reuse the handlers of BtnOpenVideoFile (108)
        // and BtnOpenVideoFolder (109), so each open action has two entry points.
        case 136:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenVideoFileClick);
            return;
        case 137:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnOpenVideoFolderClick);
            return;
        case 138:
            // TxtVideoPath is stored without a TextChanged handler, so edits to it do not run
            // OnEditorTextChanged.
            this.TxtVideoPath = ((System.Windows.Controls.TextBox)(target));
            return;
        case 139:
            // The upload status card is the fourth card wired to the shared layout card handlers.
            this.CardUploadStatus = ((System.Windows.Controls.Border)(target));
            this.CardUploadStatus.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonDown);
            this.CardUploadStatus.MouseMove += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseMove);
            this.CardUploadStatus.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.OnLayoutCardMouseLeftButtonUp);
            this.CardUploadStatus.MouseLeave += new System.Windows.Input.MouseEventHandler(this.OnLayoutCardMouseLeave);
            return;
        case 140:
            // Upload percent, progress text, the four stage text blocks (142 to 145), the caption
            // texts, the summary, the ProgressBar (150) and the error text (151) are display-only
            // fields.
            this.TxtUploadPercent = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 141:
            this.TxtUploadProgress = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 142:
            this.TxtUploadStagePreparing = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 143:
            this.TxtUploadStageUploading = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 144:
            this.TxtUploadStageProcessing = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 145:
            this.TxtUploadStageFinalizing = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 146:
            this.TxtCaptionStatus = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 147:
            this.TxtCaptionDetail = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 148:
            this.TxtCaptionLanguage = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 149:
            this.TxtPostUploadSummary = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 150:
            this.UploadProgress = ((System.Windows.Controls.ProgressBar)(target));
            return;
        case 151:
            this.TxtUploadError = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 152:
            this.LstWarnings = ((System.Windows.Controls.ListBox)(target));
            return;
        case 153:
            // Refresh, Google permissions and revoke (ids 153 to 155) each get a field and a
            // dedicated handler.
            this.BtnRefreshYouTube = ((System.Windows.Controls.Button)(target));
            this.BtnRefreshYouTube.Click += new System.Windows.RoutedEventHandler(this.OnRefreshYouTubeClick);
            return;
        case 154:
            this.BtnGooglePermissions = ((System.Windows.Controls.Button)(target));
            this.BtnGooglePermissions.Click += new System.Windows.RoutedEventHandler(this.OnOpenGooglePermissionsClick);
            return;
        case 155:
            this.BtnRevokeYouTube = ((System.Windows.Controls.Button)(target));
            this.BtnRevokeYouTube.Click += new System.Windows.RoutedEventHandler(this.OnRevokeYouTubeClick);
            return;
        case 156:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnExportPublishPackClick);
            return;
        // Close and save draft (ids 157 and 158) are unnamed buttons, reachable only through their
        // handlers' sender.
        case 157:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnCloseClick);
            return;
        case 158:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSaveDraftClick);
            return;
        case 159:
            // Schedule upload and upload now (ids 159 and 160) are kept as fields, so code-behind
            // can address them by name.
            this.BtnScheduleUpload = ((System.Windows.Controls.Button)(target));
            this.BtnScheduleUpload.Click += new System.Windows.RoutedEventHandler(this.OnScheduleUploadClick);
            return;
        case 160:
            this.BtnUploadNow = ((System.Windows.Controls.Button)(target));
            this.BtnUploadNow.Click += new System.Windows.RoutedEventHandler(this.OnUploadNowClick);
            return;
        }
        // This line is reached only when connectionId matches no case, since every case returns.
        // Ids with no case, such as 42 or 53, or any number above 160, land here and set
        // _contentLoaded to true.
        this._contentLoaded = true;
    }
}
