/*
 * Drives the feedback pane: it loads a public board of feature requests, a roadmap grouped into
 * columns and a paged list of product updates from the portal API, and lets the user vote, open a
 * post, and post, edit or delete comments. It also validates and submits a guest feature request
 * or bug report through the submission service. Every section load goes through RunLoadAsync,
 * which holds one shared cancellation source so that a newer tab, filter, sort or search cancels
 * the older request, and which owns IsLoading and LoadError. Nearly every setter raises change
 * notifications for the derived flags the view binds to, so the view never has to recompute state
 * itself. Vote counts are ranked into three tiers by ApplyVoteTiers whenever posts are loaded or
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Lorsabex.App.Windows.Services.Feedback;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// ActivateAsync is the activation hook; it loads the selected section on the first activation and
/// does nothing on later ones until a failure resets _hasLoaded.
/// </summary>
public sealed class FeedbackViewModel : ViewModelBase, IViewActivationAware
{
    /// <summary>
    /// These limits are in characters as counted by string.Length and are checked by
    /// TryCreateDraft. OptionalBugFieldMaxLength covers the five bug-only fields, and
    /// GuestNameMaxLength also bounds comment author names in PostCommentAsync.
    /// </summary>
    private const int TitleMaxLength = 160;
    private const int DescriptionMaxLength = 10000;
    private const int GuestNameMaxLength = 120;
    private const int GuestEmailMaxLength = 320;
    private const int OptionalBugFieldMaxLength = 4000;

    private readonly IFeedbackSubmissionService _submissionService;
    private readonly IFeedbackRoadmapUpdatesApi _portalApi;
    private readonly IFeedbackEnvironmentSummaryProvider _environmentSummaryProvider;
    private readonly FeedbackBackendConfiguration _backendConfiguration;
    /// <summary>
    /// Holds the source for the load RunLoadAsync is running now. A newer load cancels it, and only
    /// the load that created it sets it back to null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Set only while SubmitAsync is running, so that CancelSubmission can reach the linked source.
    /// </summary>
    private CancellationTokenSource? _submitCancellation;
    /// <summary>
    /// Holds the pending search-delay timer. Each keystroke cancels the previous one, so only the
    /// last keystroke within 350 ms triggers a refresh.
    /// </summary>
    private CancellationTokenSource? _searchDebounceCancellation;
    /// <summary>
    /// Set before the first load starts and cleared again if activation throws, so the next
    /// activation tries again.
    /// </summary>
    private bool _hasLoaded;
    private FeedbackProductSection _selectedSection;
    private FeedbackPostType _type;
    private string _title = string.Empty;
    private string _description = string.Empty;
    private string _guestName = string.Empty;
    private string _guestEmail = string.Empty;
    private bool _recognitionOptIn;
    private bool _publicAttributionConsent;
    private string _stepsToReproduce = string.Empty;
    private string _expectedResult = string.Empty;
    private string _actualResult = string.Empty;
    private string _environment = string.Empty;
    /// <summary>
    /// The diagnostics mode is one of "none", "manual_summary" or "app_upload_requested". The
    /// setter maps blank input to "none".
    /// </summary>
    private string _diagnosticsRequestMode = "none";
    private string _diagnosticsSummary = string.Empty;
    /// <summary>
    /// This key is sent with every draft. It is replaced only after a successful submit or in
    /// SubmitAnother, so a retry after a failure reuses the same key.
    /// </summary>
    private string _idempotencyKey = Guid.NewGuid().ToString();
    private bool _isSubmitting;
    private bool _isSuccess;
    private bool _isComposerOpen;
    private bool _isLoading;
    private bool _isDetailLoading;
    private string? _loadError;
    private string? _formError;
    private string? _requestId;
    private string? _titleError;
    private string? _descriptionError;
    private string? _guestNameError;
    private string? _guestEmailError;
    private string? _stepsToReproduceError;
    private string? _expectedResultError;
    private string? _actualResultError;
    private string? _environmentError;
    private string? _diagnosticsSummaryError;
    private string? _diagnosticsCopyStatus;
    private string _searchText = string.Empty;
    private string _selectedStatusFilter = "all";
    private string _selectedSort = "top";
    private FeedbackBoardPost? _selectedFeedbackPost;
    private ProductUpdate? _selectedUpdate;
    /// <summary>
    /// Holds the NextCursor from the last updates page. When it is null or blank, there is no older
    /// page to load.
    /// </summary>
    private string? _updatesCursor;
    private string _commentAuthor = string.Empty;
    private string _commentBody = string.Empty;
    private string? _commentError;
    private bool _isPostingComment;
    private bool _isVoting;
    private bool _isCommentAnonymous;
    private string? _commentsLoadError;

    /// <summary>
    /// Convenience constructor that uses the default portal API client and the default backend
    /// configuration.
    /// </summary>
    public FeedbackViewModel(
        IFeedbackSubmissionService submissionService,
        IFeedbackEnvironmentSummaryProvider environmentSummaryProvider)
        : this(submissionService, new FeedbackRoadmapUpdatesApi(), environmentSummaryProvider, FeedbackBackendConfiguration.Default)
    {
    }

    public FeedbackViewModel(
        IFeedbackSubmissionService submissionService,
        IFeedbackRoadmapUpdatesApi portalApi,
        IFeedbackEnvironmentSummaryProvider environmentSummaryProvider,
        FeedbackBackendConfiguration? backendConfiguration = null)
    {
        // The three services are required. Only the backend configuration may be null, and it
        // falls back to Default.
        _submissionService = submissionService ?? throw new ArgumentNullException(nameof(submissionService));
        _portalApi = portalApi ?? throw new ArgumentNullException(nameof(portalApi));
        _environmentSummaryProvider = environmentSummaryProvider ?? throw new ArgumentNullException(nameof(environmentSummaryProvider));
        _backendConfiguration = backendConfiguration ?? FeedbackBackendConfiguration.Default;
        // CanExecute reads IsSubmitting, and the IsSubmitting setter calls
        // InvalidateRequerySuggested so that bound buttons re-check it.
        SubmitCommand = new RelayCommand(
            async () => await SubmitAsync(),
            () => !IsSubmitting);
        SubmitAnotherCommand = new RelayCommand(SubmitAnother);
        CopyDiagnosticsSummaryCommand = new RelayCommand(CopyDiagnosticsSummary);
        OpenFeedbackBoardCommand = new RelayCommand(() => OpenWebsite("https://portal.example/feedback"));
        OpenRoadmapCommand = new RelayCommand(() => OpenWebsite("https://portal.example/roadmap"));
        OpenUpdatesCommand = new RelayCommand(() => OpenWebsite("https://portal.example/updates"));
        SelectSectionCommand = new RelayCommand<string>(SelectSection);
        // The filter is stored before the refresh starts, so RefreshFeedbackAsync reads the new
        // status. In the Roadmap or Updates section, the refresh reloads that section instead.
        SelectStatusFilterCommand = new RelayCommand<string>(status =>
        {
            SelectedStatusFilter = status;
            _ = RefreshCurrentSectionAsync();
        });
        // No explicit refresh is needed here because the SelectedSort setter starts one whenever
        // the value changes.
        SelectSortCommand = new RelayCommand<string>(sort => SelectedSort = sort);
        SelectDiagnosticsModeCommand = new RelayCommand<string>(mode => DiagnosticsRequestMode = mode);
        // Setting SearchText also schedules a debounced refresh. The immediate refresh below can
        // therefore be followed by a second one once the 350 ms delay has passed.
        ClearSearchCommand = new RelayCommand(() =>
        {
            SearchText = string.Empty;
            _ = RefreshFeedbackAsync();
        });
        RefreshCommand = new RelayCommand(async () => await RefreshCurrentSectionAsync());
        OpenFeatureComposerCommand = new RelayCommand(() => OpenComposer(FeedbackPostType.FeatureRequest));
        OpenBugComposerCommand = new RelayCommand(() => OpenComposer(FeedbackPostType.BugReport));
        CloseComposerCommand = new RelayCommand(() => IsComposerOpen = false);
        // Closing the detail clears its comments as well, so the next post never shows stale
        // comments while its own are loading.
        CloseFeedbackDetailCommand = new RelayCommand(() =>
        {
            SelectedFeedbackPost = null;
            PublicComments.Clear();
        });
        // The result is discarded, so any exception thrown after the first await inside
        // OpenFeedbackDetailAsync is not observed here.
        OpenFeedbackDetailCommand = new RelayCommand<FeedbackBoardPost?>(post => _ = OpenFeedbackDetailAsync(post));
        PostCommentCommand = new RelayCommand(async () => await PostCommentAsync(), () => !IsPostingComment);
        // Voting is disabled while any vote is in flight. IsVoting triggers a command requery when
        // it changes.
        VoteCommand = new RelayCommand<FeedbackBoardPost?>(post => _ = VoteAsync(post), post => post is not null && !IsVoting);
        // Only comments marked editable can enter edit mode. Comments rebuilt from a stored edit
        // token are marked editable.
        EditCommentCommand = new RelayCommand<FeedbackComment?>(comment => { if (comment?.IsEditable == true) comment.IsEditing = true; });
        CancelEditCommentCommand = new RelayCommand<FeedbackComment?>(comment => { if (comment is not null) comment.IsEditing = false; });
        SaveCommentCommand = new RelayCommand<FeedbackComment?>(comment => _ = SaveCommentAsync(comment!));
        DeleteCommentCommand = new RelayCommand<FeedbackComment?>(comment => _ = DeleteCommentAsync(comment!));
        OpenUpdateDetailCommand = new RelayCommand<ProductUpdate?>(update => _ = OpenUpdateDetailAsync(update));
        CloseUpdateDetailCommand = new RelayCommand(() => SelectedUpdate = null);
        // Each page replaces the list rather than appending to it. Older moves to the stored
        // cursor, and BackToLatest reloads the first page with a null cursor.
        OlderUpdatesCommand = new RelayCommand(async () => await LoadUpdatesPageAsync(_updatesCursor), () => HasOlderUpdates);
        BackToLatestUpdatesCommand = new RelayCommand(async () => await LoadUpdatesPageAsync(null), () => !string.IsNullOrWhiteSpace(_updatesCursor));
        // The environment field starts with the provider's summary so that bug reports arrive
        // pre-filled. The user can still edit it before submitting.
        Environment = _environmentSummaryProvider.GetSummary();
        // VisibleCommentCount and HasPublicComments are computed from the collection, so they are
        // re-announced on every add, remove or clear.
        PublicComments.CollectionChanged += PublicCommentsChanged;
    }

    /// <summary>
    /// Holds the current feedback page after vote tiers are applied. It is replaced wholesale on
    /// each refresh and updated per post by ReplacePost.
    /// </summary>
    public ObservableCollection<FeedbackBoardPost> FeedbackItems { get; } = [];

    public ObservableCollection<FeedbackComment> PublicComments { get; } = [];

    /// <summary>
    /// Each column is a copy of the API column whose Items carry vote tiers ranked across the whole
    /// roadmap.
    /// </summary>
    public ObservableCollection<RoadmapColumn> RoadmapColumns { get; } = [];

    public ObservableCollection<ProductUpdate> Updates { get; } = [];

    /// <summary>
    /// Changing the section re-announces all section-dependent flags and then reloads the new
    /// section. Setting the same section again does neither.
    /// </summary>
    public FeedbackProductSection SelectedSection
    {
        get => _selectedSection;
        private set
        {
            if (SetProperty(ref _selectedSection, value))
            {
                OnPropertyChanged(nameof(IsFeedbackSection));
                OnPropertyChanged(nameof(IsRoadmapSection));
                OnPropertyChanged(nameof(IsUpdatesSection));
                OnPropertyChanged(nameof(IsFeedbackTabActive));
                OnPropertyChanged(nameof(IsRoadmapTabActive));
                OnPropertyChanged(nameof(IsUpdatesTabActive));
                OnSectionStateChanged();
                _ = RefreshCurrentSectionAsync();
            }
        }
    }

    public bool IsFeedbackSection => SelectedSection == FeedbackProductSection.Feedback;

    public bool IsRoadmapSection => SelectedSection == FeedbackProductSection.Roadmap;

    public bool IsUpdatesSection => SelectedSection == FeedbackProductSection.Updates;

    /// <summary>
    /// The tab flags mirror the section flags. They exist as separate names for bindings.
    /// </summary>
    public bool IsFeedbackTabActive => IsFeedbackSection;

    public bool IsRoadmapTabActive => IsRoadmapSection;

    public bool IsUpdatesTabActive => IsUpdatesSection;

    /// <summary>
    /// The empty-state flags depend on IsLoading, so they are re-announced here; otherwise an empty
    /// state could show while a load is still running.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(HasFeedbackEmptyState));
                OnPropertyChanged(nameof(HasRoadmapEmptyState));
                OnPropertyChanged(nameof(HasUpdatesEmptyState));
                OnSectionStateChanged();
            }
        }
    }

    public bool IsDetailLoading
    {
        get => _isDetailLoading;
        private set => SetProperty(ref _isDetailLoading, value);
    }

    public string? LoadError
    {
        get => _loadError;
        private set
        {
            if (SetProperty(ref _loadError, value))
            {
                OnPropertyChanged(nameof(HasLoadError));
                OnSectionStateChanged();
            }
        }
    }

    public bool HasLoadError => !string.IsNullOrWhiteSpace(LoadError);
    public bool HasFeedbackItems => FeedbackItems.Count > 0;
    public bool HasRoadmapColumns => RoadmapColumns.Count > 0;
    public bool HasUpdates => Updates.Count > 0;
    public bool HasFeedbackEmptyState => !IsLoading && !HasLoadError && FeedbackItems.Count == 0;
    /// <summary>
    /// Columns with no items still count as empty, because the count is the total number of posts
    /// across all columns rather than the number of columns.
    /// </summary>
    public bool HasRoadmapEmptyState => !IsLoading && !HasLoadError && RoadmapRequestCount == 0;
    public bool HasUpdatesEmptyState => !IsLoading && !HasLoadError && Updates.Count == 0;
    public bool IsFeedbackLoadingState => IsLoading && IsFeedbackSection;
    public bool IsRoadmapLoadingState => IsLoading && IsRoadmapSection;
    public bool IsUpdatesLoadingState => IsLoading && IsUpdatesSection;
    public bool HasFeedbackLoadError => HasLoadError && IsFeedbackSection;
    public bool HasRoadmapLoadError => HasLoadError && IsRoadmapSection;
    public bool HasUpdatesLoadError => HasLoadError && IsUpdatesSection;

    /// <summary>
    /// The empty title and message switch to the "no matching" wording as soon as there is search
    /// text or a status other than "all".
    /// </summary>
    public string FeedbackEmptyTitle =>
        string.IsNullOrWhiteSpace(SearchText) && SelectedStatusFilter == "all"
            ? "No public feature requests yet"
            : "No matching feature requests";

    public string FeedbackEmptyMessage =>
        string.IsNullOrWhiteSpace(SearchText) && SelectedStatusFilter == "all"
            ? "Approved feature requests will appear here after review. You can still suggest a feature without an account."
            : "Try clearing the search or choosing a different status filter.";

    public string RoadmapEmptyMessage => "Nothing here yet. Check back soon for updates.";

    public string UpdatesEmptyMessage => "No updates are published yet.";

    /// <summary>
    /// Sums the items across all columns. For example, columns holding 2, 0 and 3 posts give 5.
    /// </summary>
    public int RoadmapRequestCount => RoadmapColumns.Sum(column => column.Items.Count);

    /// <summary>
    /// A non-blank cursor means the API reported an older page. The same test enables
    /// OlderUpdatesCommand.
    /// </summary>
    public bool HasOlderUpdates => !string.IsNullOrWhiteSpace(_updatesCursor);

    public bool IsFeedbackDetailOpen => SelectedFeedbackPost is not null;

    public int VisibleCommentCount => PublicComments.Count;

    public bool HasPublicComments => PublicComments.Count > 0;

    public string CommentAuthor
    {
        get => _commentAuthor;
        set => SetProperty(ref _commentAuthor, value);
    }

    public string CommentBody
    {
        get => _commentBody;
        set => SetProperty(ref _commentBody, value);
    }

    public string? CommentError
    {
        get => _commentError;
        private set
        {
            if (SetProperty(ref _commentError, value))
                OnPropertyChanged(nameof(HasCommentError));
        }
    }

    public bool HasCommentError => !string.IsNullOrWhiteSpace(CommentError);

    public bool IsPostingComment
    {
        get => _isPostingComment;
        private set
        {
            if (SetProperty(ref _isPostingComment, value))
            {
                OnPropertyChanged(nameof(PostCommentButtonLabel));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string PostCommentButtonLabel => IsPostingComment ? "Posting..." : "Post comment";

    public bool IsVoting
    {
        get => _isVoting;
        private set { if (SetProperty(ref _isVoting, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public bool IsCommentAnonymous
    {
        get => _isCommentAnonymous;
        // Turning anonymity on overwrites CommentAuthor with "Anonymous". Turning it off leaves
        // that text in place, and IsCommentNameEnabled is re-announced on every set.
        set { if (SetProperty(ref _isCommentAnonymous, value) && value) CommentAuthor = "Anonymous"; OnPropertyChanged(nameof(IsCommentNameEnabled)); }
    }

    public bool IsCommentNameEnabled => !IsCommentAnonymous;

    public string? CommentsLoadError
    {
        get => _commentsLoadError;
        private set { if (SetProperty(ref _commentsLoadError, value)) OnPropertyChanged(nameof(HasCommentsLoadError)); }
    }

    public bool HasCommentsLoadError => !string.IsNullOrWhiteSpace(CommentsLoadError);

    public bool IsUpdateDetailOpen => SelectedUpdate is not null;

    public FeedbackBoardPost? SelectedFeedbackPost
    {
        get => _selectedFeedbackPost;
        private set
        {
            if (SetProperty(ref _selectedFeedbackPost, value))
                OnPropertyChanged(nameof(IsFeedbackDetailOpen));
        }
    }

    public ProductUpdate? SelectedUpdate
    {
        get => _selectedUpdate;
        private set
        {
            if (SetProperty(ref _selectedUpdate, value))
                OnPropertyChanged(nameof(IsUpdateDetailOpen));
        }
    }

    /// <summary>
    /// Each change re-announces the search-dependent empty-state text and restarts the 350 ms
    /// debounce before the list reloads.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                OnPropertyChanged(nameof(HasSearchText));
                OnPropertyChanged(nameof(FeedbackEmptyTitle));
                OnPropertyChanged(nameof(FeedbackEmptyMessage));
                DebounceFeedbackSearch();
            }
        }
    }

    public bool HasSearchText => !string.IsNullOrWhiteSpace(SearchText);

    public string SelectedStatusFilter
    {
        get => _selectedStatusFilter;
        private set
        {
            if (SetProperty(ref _selectedStatusFilter, value))
            {
                OnPropertyChanged(nameof(FeedbackEmptyMessage));
                OnPropertyChanged(nameof(FeedbackEmptyTitle));
                OnStatusFilterChanged();
            }
        }
    }

    public string SelectedSort
    {
        get => _selectedSort;
        set
        {
            // Null or blank input becomes "top", which is the default. A changed sort reloads the
            // feedback list.
            var normalized = string.IsNullOrWhiteSpace(value) ? "top" : value;
            if (SetProperty(ref _selectedSort, normalized))
            {
                OnSortChanged();
                _ = RefreshFeedbackAsync();
            }
        }
    }

    /// <summary>
    /// These are the literal status values sent to the API. "all" is sent as no status filter.
    /// </summary>
    public IReadOnlyList<string> StatusFilters { get; } =
    [
        "all",
        "reviewing",
        "planned",
        "in_progress",
        "completed"
    ];

    public IReadOnlyList<string> SortOptions { get; } =
    [
        "top",
        "newest",
        "updated",
        "comments"
    ];

    public bool IsAllStatusActive => SelectedStatusFilter == "all";
    public bool IsReviewingStatusActive => SelectedStatusFilter == "reviewing";
    public bool IsPlannedStatusActive => SelectedStatusFilter == "planned";
    public bool IsInProgressStatusActive => SelectedStatusFilter == "in_progress";
    public bool IsCompletedStatusActive => SelectedStatusFilter == "completed";
    public bool IsTopSortActive => SelectedSort == "top";
    public bool IsNewestSortActive => SelectedSort == "newest";

    /// <summary>
    /// Changing the type clears every field error, because errors for bug-only fields no longer
    /// apply to a feature request and the reverse is also true.
    /// </summary>
    public FeedbackPostType Type
    {
        get => _type;
        set
        {
            if (SetProperty(ref _type, value))
            {
                OnPropertyChanged(nameof(IsFeatureRequest));
                OnPropertyChanged(nameof(IsBugReport));
                OnPropertyChanged(nameof(SuccessMessage));
                ClearErrors();
            }
        }
    }

    /// <summary>
    /// The setter ignores false, so a pair of radio buttons can bind both flags without one
    /// clearing the other.
    /// </summary>
    public bool IsFeatureRequest
    {
        get => Type == FeedbackPostType.FeatureRequest;
        set { if (value) Type = FeedbackPostType.FeatureRequest; }
    }

    public bool IsBugReport
    {
        get => Type == FeedbackPostType.BugReport;
        set { if (value) Type = FeedbackPostType.BugReport; }
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string GuestName
    {
        get => _guestName;
        set => SetProperty(ref _guestName, value);
    }

    public string GuestEmail
    {
        get => _guestEmail;
        set => SetProperty(ref _guestEmail, value);
    }

    /// <summary>
    /// Turning recognition off also withdraws public attribution consent, so consent is never kept
    /// without opting in.
    /// </summary>
    public bool RecognitionOptIn
    {
        get => _recognitionOptIn;
        set
        {
            if (SetProperty(ref _recognitionOptIn, value) && !value)
            {
                PublicAttributionConsent = false;
            }
        }
    }

    public bool PublicAttributionConsent
    {
        get => _publicAttributionConsent;
        set => SetProperty(ref _publicAttributionConsent, value);
    }

    public string StepsToReproduce
    {
        get => _stepsToReproduce;
        set => SetProperty(ref _stepsToReproduce, value);
    }

    public string ExpectedResult
    {
        get => _expectedResult;
        set => SetProperty(ref _expectedResult, value);
    }

    public string ActualResult
    {
        get => _actualResult;
        set => SetProperty(ref _actualResult, value);
    }

    public string Environment
    {
        get => _environment;
        set => SetProperty(ref _environment, value);
    }

    public string DiagnosticsRequestMode
    {
        get => _diagnosticsRequestMode;
        set
        {
            // Stores the normalized value ("none" for blank input) and raises every mode-dependent
            // flag only if the stored value actually changed.
            if (SetProperty(ref _diagnosticsRequestMode, string.IsNullOrWhiteSpace(value) ? "none" : value))
            {
                OnPropertyChanged(nameof(IsManualDiagnosticsSummary));
                OnPropertyChanged(nameof(IsDiagnosticsUploadRequested));
                OnPropertyChanged(nameof(IsDiagnosticsNoneSelected));
                OnPropertyChanged(nameof(IsDiagnosticsManualSummarySelected));
                OnPropertyChanged(nameof(IsDiagnosticsUploadRequestedSelected));
                OnPropertyChanged(nameof(DiagnosticsModeLabel));
            }
        }
    }

    public bool IsDiagnosticsNoneSelected => DiagnosticsRequestMode == "none";

    public bool IsManualDiagnosticsSummary => DiagnosticsRequestMode == "manual_summary";

    public bool IsDiagnosticsUploadRequested => DiagnosticsRequestMode == "app_upload_requested";

    public bool IsDiagnosticsManualSummarySelected => IsManualDiagnosticsSummary;

    public bool IsDiagnosticsUploadRequestedSelected => IsDiagnosticsUploadRequested;

    /// <summary>
    /// Any mode other than the two named ones, including "none", is labelled as no diagnostics
    /// request.
    /// </summary>
    public string DiagnosticsModeLabel => DiagnosticsRequestMode switch
    {
        "manual_summary" => "Selected: manual diagnostics summary",
        "app_upload_requested" => "Selected: request app upload later",
        _ => "Selected: no diagnostics request"
    };

    public string DiagnosticsSummary
    {
        get => _diagnosticsSummary;
        set => SetProperty(ref _diagnosticsSummary, value);
    }

    /// <summary>
    /// Reads the current key. Code that replaces _idempotencyKey raises this property by hand.
    /// </summary>
    public string IdempotencyKey => _idempotencyKey;

    public bool IsSubmitting
    {
        get => _isSubmitting;
        private set
        {
            if (SetProperty(ref _isSubmitting, value))
            {
                // Re-runs CanExecute for commands such as SubmitCommand, which depends on this
                // flag.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsSuccess
    {
        get => _isSuccess;
        private set
        {
            if (SetProperty(ref _isSuccess, value))
            {
                OnPropertyChanged(nameof(IsFormVisible));
            }
        }
    }

    public bool IsComposerOpen
    {
        get => _isComposerOpen;
        private set => SetProperty(ref _isComposerOpen, value);
    }

    public bool IsFormVisible => !IsSuccess;

    /// <summary>
    /// The wording depends on the type at the moment it is read, which is why the Type setter
    /// re-announces it.
    /// </summary>
    public string SuccessMessage => Type == FeedbackPostType.BugReport
        ? "Thanks, your feedback was submitted.\nBug reports are reviewed privately and are not shown on the public feedback board."
        : "Thanks, your feedback was submitted.\nYour submission is private for now. The Lorsabex team will review it before anything becomes public.";

    public string? FormError
    {
        get => _formError;
        private set
        {
            if (SetProperty(ref _formError, value))
            {
                OnPropertyChanged(nameof(HasFormError));
            }
        }
    }

    public bool HasFormError => !string.IsNullOrWhiteSpace(FormError);

    /// <summary>
    /// Support reference returned with a failed submission. It is cleared by ClearErrors before
    /// each attempt.
    /// </summary>
    public string? RequestId
    {
        get => _requestId;
        private set
        {
            if (SetProperty(ref _requestId, value))
            {
                OnPropertyChanged(nameof(HasRequestId));
                OnPropertyChanged(nameof(SupportRequestIdText));
            }
        }
    }

    public bool HasRequestId => !string.IsNullOrWhiteSpace(RequestId);

    public string SupportRequestIdText => string.IsNullOrWhiteSpace(RequestId) ? string.Empty : $"Support request ID: {RequestId}";

    /// <summary>
    /// Each error property goes through SetFieldError, so its matching Has flag is re-announced
    /// only when the message changes.
    /// </summary>
    public string? TitleError
    {
        get => _titleError;
        private set { SetFieldError(ref _titleError, value, nameof(TitleError)); }
    }

    public string? DescriptionError
    {
        get => _descriptionError;
        private set { SetFieldError(ref _descriptionError, value, nameof(DescriptionError)); }
    }

    public string? GuestNameError
    {
        get => _guestNameError;
        private set { SetFieldError(ref _guestNameError, value, nameof(GuestNameError)); }
    }

    public string? GuestEmailError
    {
        get => _guestEmailError;
        private set { SetFieldError(ref _guestEmailError, value, nameof(GuestEmailError)); }
    }

    public string? StepsToReproduceError
    {
        get => _stepsToReproduceError;
        private set { SetFieldError(ref _stepsToReproduceError, value, nameof(StepsToReproduceError)); }
    }

    public string? ExpectedResultError
    {
        get => _expectedResultError;
        private set { SetFieldError(ref _expectedResultError, value, nameof(ExpectedResultError)); }
    }

    public string? ActualResultError
    {
        get => _actualResultError;
        private set { SetFieldError(ref _actualResultError, value, nameof(ActualResultError)); }
    }

    public string? EnvironmentError
    {
        get => _environmentError;
        private set { SetFieldError(ref _environmentError, value, nameof(EnvironmentError)); }
    }

    public string? DiagnosticsSummaryError
    {
        get => _diagnosticsSummaryError;
        private set { SetFieldError(ref _diagnosticsSummaryError, value, nameof(DiagnosticsSummaryError)); }
    }

    public bool HasTitleError => !string.IsNullOrWhiteSpace(TitleError);

    public bool HasDescriptionError => !string.IsNullOrWhiteSpace(DescriptionError);

    public bool HasGuestNameError => !string.IsNullOrWhiteSpace(GuestNameError);

    public bool HasGuestEmailError => !string.IsNullOrWhiteSpace(GuestEmailError);

    public bool HasStepsToReproduceError => !string.IsNullOrWhiteSpace(StepsToReproduceError);

    public bool HasExpectedResultError => !string.IsNullOrWhiteSpace(ExpectedResultError);

    public bool HasActualResultError => !string.IsNullOrWhiteSpace(ActualResultError);

    public bool HasEnvironmentError => !string.IsNullOrWhiteSpace(EnvironmentError);

    public bool HasDiagnosticsSummaryError => !string.IsNullOrWhiteSpace(DiagnosticsSummaryError);

    public string? DiagnosticsCopyStatus
    {
        get => _diagnosticsCopyStatus;
        private set => SetProperty(ref _diagnosticsCopyStatus, value);
    }

    public ICommand SubmitCommand { get; }

    public ICommand SubmitAnotherCommand { get; }

    public ICommand CopyDiagnosticsSummaryCommand { get; }

    public ICommand OpenFeedbackBoardCommand { get; }

    public ICommand OpenRoadmapCommand { get; }

    public ICommand OpenUpdatesCommand { get; }

    public ICommand SelectSectionCommand { get; }

    public ICommand SelectStatusFilterCommand { get; }

    public ICommand SelectSortCommand { get; }

    public ICommand SelectDiagnosticsModeCommand { get; }

    public ICommand ClearSearchCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand OpenFeatureComposerCommand { get; }

    public ICommand OpenBugComposerCommand { get; }

    public ICommand CloseComposerCommand { get; }

    public ICommand OpenFeedbackDetailCommand { get; }

    public ICommand CloseFeedbackDetailCommand { get; }

    public ICommand PostCommentCommand { get; }

    public ICommand VoteCommand { get; }

    public ICommand EditCommentCommand { get; }
    public ICommand CancelEditCommentCommand { get; }
    public ICommand SaveCommentCommand { get; }
    public ICommand DeleteCommentCommand { get; }

    public ICommand OpenUpdateDetailCommand { get; }

    public ICommand CloseUpdateDetailCommand { get; }

    public ICommand OlderUpdatesCommand { get; }

    public ICommand BackToLatestUpdatesCommand { get; }

    /// <summary>
    /// RunLoadAsync catches load failures itself, so the catch below only sees exceptions raised
    /// outside it.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (_hasLoaded)
            return;

        try
        {
            // The flag is set before awaiting so that a second activation during the first load
            // returns at once instead of starting another load.
            _hasLoaded = true;
            await RefreshCurrentSectionAsync();
        }
        catch (Exception ex)
        {
            // Resetting the flag lets the next activation retry after an exception.
            _hasLoaded = false;
            LogActivationFailure(ex);
            LoadError = "Feedback, roadmap, and updates are unavailable right now. Try refreshing in a moment.";
        }
    }

    /// <summary>
    /// Wrapper for callers that cannot await or handle exceptions. Any exception that escapes
    /// ActivateAsync is logged and shown as a load error.
    /// </summary>
    public async Task ActivateSafelyAsync()
    {
        try
        {
            await ActivateAsync();
        }
        catch (Exception ex)
        {
            LogActivationFailure(ex);
            LoadError = "Feedback, roadmap, and updates are unavailable right now. Try refreshing in a moment.";
        }
    }

    /// <summary>
    /// Each section has its own loader. For Updates, a refresh always returns to the newest page by
    /// passing a null cursor.
    /// </summary>
    public async Task RefreshCurrentSectionAsync()
    {
        switch (SelectedSection)
        {
            case FeedbackProductSection.Feedback:
                await RefreshFeedbackAsync();
                break;
            case FeedbackProductSection.Roadmap:
                await RefreshRoadmapAsync();
                break;
            case FeedbackProductSection.Updates:
                await LoadUpdatesPageAsync(null);
                break;
        }
    }

    public async Task RefreshFeedbackAsync()
    {
        // Search debounce and sort changes can call this from any section. The guard keeps
        // feedback requests from running while the roadmap or updates are shown.
        if (!IsFeedbackSection)
            return;

        await RunLoadAsync(async token =>
        {
            // The "all" filter is sent as null, meaning no status restriction. Search text is
            // trimmed, and blank search is sent as null.
            var status = SelectedStatusFilter == "all" ? null : SelectedStatusFilter;
            // Only the first 30 posts are fetched. The cursor is null, so this always reloads from
            // the top.
            var result = await _portalApi.ListFeedbackAsync(
                _backendConfiguration.ProductSlug,
                _backendConfiguration.FeatureBoardSlug,
                status,
                string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                SelectedSort,
                cursor: null,
                limit: 30,
                cancellationToken: token).ConfigureAwait(true);

            // The list is cleared only after the API call succeeds. A failed or cancelled request
            // therefore leaves the previous posts visible.
            FeedbackItems.Clear();
            foreach (var item in ApplyVoteTiers(result.Items))
                FeedbackItems.Add(item);

            OnFeedbackCollectionsChanged();
        }).ConfigureAwait(true);
    }

    public async Task RefreshRoadmapAsync()
    {
        await RunLoadAsync(async token =>
        {
            var columns = await _portalApi.GetRoadmapAsync(_backendConfiguration.ProductSlug, token).ConfigureAwait(true);
            RoadmapColumns.Clear();
            // Tiers are computed once over posts from every column and then looked up by Id. A
            // vote count therefore ranks against the whole roadmap rather than within one column.
            // An Id that appears twice makes ToDictionary throw, and RunLoadAsync reports that as
            // a load error.
            var tieredItemsById = ApplyVoteTiers(columns.SelectMany(column => column.Items))
                .ToDictionary(post => post.Id, StringComparer.Ordinal);
            foreach (var column in columns)
            {
                var items = column.Items
                    .Select(post => tieredItemsById.TryGetValue(post.Id, out var tieredPost) ? tieredPost : post)
                    .ToArray();
                // Each column is copied with its tiered items instead of being changed in place.
                RoadmapColumns.Add(column with { Items = items });
            }
            OnPropertyChanged(nameof(HasRoadmapColumns));
            OnPropertyChanged(nameof(HasRoadmapEmptyState));
            OnPropertyChanged(nameof(RoadmapRequestCount));
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Replaces Updates with one page. A null cursor fetches the newest page, and the returned
    /// NextCursor enables the Older command.
    /// </summary>
    public async Task LoadUpdatesPageAsync(string? cursor)
    {
        await RunLoadAsync(async token =>
        {
            var result = await _portalApi.ListUpdatesAsync(_backendConfiguration.ProductSlug, cursor, token).ConfigureAwait(true);
            Updates.Clear();
            foreach (var update in result.Items)
                Updates.Add(update);

            _updatesCursor = result.NextCursor;
            OnPropertyChanged(nameof(HasUpdates));
            OnPropertyChanged(nameof(HasUpdatesEmptyState));
            OnPropertyChanged(nameof(HasOlderUpdates));
            // Re-evaluates OlderUpdatesCommand and BackToLatestUpdatesCommand, which both depend
            // on the new cursor.
            CommandManager.InvalidateRequerySuggested();
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Shows the list post at once, then tries to load a fuller copy, then loads comments. Failures
    /// in either step are contained so the detail view stays open. CancellationToken.None is used,
    /// so CancelSubmission and newer loads do not stop these calls.
    /// </summary>
    public async Task OpenFeedbackDetailAsync(FeedbackBoardPost post)
    {
        ArgumentNullException.ThrowIfNull(post);
        IsDetailLoading = true;
        LoadError = null;
        PublicComments.Clear();
        CommentsLoadError = null;
        // Selecting the list post first lets the detail view open with the data already known
        // while the full copy loads.
        SelectedFeedbackPost = post;

        try
        {
            try
            {
                var detailedPost = await _portalApi.GetFeedbackAsync(
                    _backendConfiguration.ProductSlug,
                    post.Slug,
                    CancellationToken.None).ConfigureAwait(true);
                // Falls back to the list post if the API returns null, and in the catch below if
                // the call fails.
                SelectedFeedbackPost = detailedPost ?? post;
            }
            catch (Exception)
            {
                SelectedFeedbackPost = post;
            }

            // Prefers the Id of the fuller copy but falls back to the list post's Id. With neither
            // Id, comments can't be requested, so the method stops after showing the post.
            var postId = string.IsNullOrWhiteSpace(SelectedFeedbackPost.Id) ? post.Id : SelectedFeedbackPost.Id;
            if (string.IsNullOrWhiteSpace(postId))
                return;

            try
            {
                var comments = await _portalApi.ListCommentsAsync(
                    postId,
                    cursor: null,
                    CancellationToken.None).ConfigureAwait(true);
                foreach (var comment in comments.Items)
                {
                    var item = comment;
                    // A comment whose Id has a stored edit token was created on this machine. It
                    // is rebuilt with its sixth constructor argument set to true, the same form
                    // PostCommentAsync uses after saving a token.
                    if (FeedbackCommentTokenStore.TryGet(comment.Id, out _))
                        item = new FeedbackComment(comment.Id, comment.Body, comment.AuthorLabel, comment.IsOfficial, comment.CreatedAt, true, comment.AuthorAvatarUrl, comment.AuthorRole, comment.OfficialIdentityKind, comment.VerifiedTooltip, comment.IsAnonymous);
                    PublicComments.Add(item);
                }
            }
            catch (Exception)
            {
                // A comment failure is shown separately from LoadError, so the post body stays
                // visible.
                CommentsLoadError = "Comments could not be loaded.";
            }
        }
        finally
        {
            IsDetailLoading = false;
        }
    }

    private async Task VoteAsync(FeedbackBoardPost? post)
    {
        // This guard repeats the command's CanExecute check because the method can also be reached
        // while a previous vote is still awaiting.
        if (post is null || IsVoting)
            return;
        IsVoting = true;
        CommentError = null;
        try
        {
            var result = await _portalApi.VoteAsync(post.Id, CancellationToken.None).ConfigureAwait(true);
            // Writes the server's count and voted flag into a copy of the post. ReplacePost then
            // re-ranks the tiers and updates the open detail.
            ReplacePost(post, post with { VoteCount = result.VoteCount, ViewerHasVoted = result.ViewerHasVoted });
            // Under "top" sorting, a new vote count can change the order, so the list is reloaded
            // from the API.
            if (SelectedSort == "top")
                await RefreshFeedbackAsync().ConfigureAwait(true);
        }
        catch
        {
            // Vote failures are reported through CommentError, the error text shown in the detail
            // view.
            CommentError = "Your vote could not be saved. Please try again.";
        }
        finally
        {
            IsVoting = false;
        }
    }

    private async Task PostCommentAsync()
    {
        if (IsPostingComment || SelectedFeedbackPost is null)
            return;
        // Anonymous comments always send "Anonymous", whatever is typed in the name field.
        var author = IsCommentAnonymous ? "Anonymous" : CommentAuthor.Trim();
        var body = CommentBody.Trim();
        // Both the author and the body must be non-empty after trimming. The author may have up to
        // 120 characters and the body up to 2,000; for example, a 2,001-character body is rejected
        // before any request is sent.
        if (author.Length is 0 or > GuestNameMaxLength || body.Length is 0 or > 2000)
        {
            CommentError = "Enter a name and a comment of up to 2,000 characters.";
            return;
        }
        IsPostingComment = true;
        CommentError = null;
        try
        {
            var result = await _portalApi.CreateCommentAsync(
                SelectedFeedbackPost.Id,
                author,
                body,
                IsCommentAnonymous,
                CancellationToken.None).ConfigureAwait(true);
            var comment = result.Comment;
            // An edit token is returned only for comments the viewer may change later. It is
            // stored under the comment Id so that SaveCommentAsync, DeleteCommentAsync and later
            // detail loads can find it.
            if (!string.IsNullOrWhiteSpace(result.EditToken))
            {
                FeedbackCommentTokenStore.Save(comment.Id, result.EditToken);
                comment = new FeedbackComment(comment.Id, comment.Body, comment.AuthorLabel, comment.IsOfficial, comment.CreatedAt, true, comment.AuthorAvatarUrl, comment.AuthorRole, comment.OfficialIdentityKind, comment.VerifiedTooltip, comment.IsAnonymous);
            }
            PublicComments.Add(comment);
            CommentBody = string.Empty;
            // The comment count is raised locally by one instead of reloading the post.
            // ReplacePost updates both the board entry and the open detail.
            ReplacePost(SelectedFeedbackPost, SelectedFeedbackPost with { CommentCount = SelectedFeedbackPost.CommentCount + 1 });
        }
        catch
        {
            CommentError = "Your comment could not be saved.";
        }
        finally
        {
            IsPostingComment = false;
        }
    }

    /// <summary>
    /// Sends the trimmed author and body with the stored edit token. Only on success are the local
    /// comment's fields replaced with the server's values and edit mode left.
    /// </summary>
    private async Task SaveCommentAsync(FeedbackComment comment)
    {
        // A comment without a stored token cannot be saved, and the method returns silently.
        if (comment is null || !FeedbackCommentTokenStore.TryGet(comment.Id, out var token)) return;
        try
        {
            var updated = await _portalApi.UpdateCommentAsync(comment.Id, comment.AuthorLabel.Trim(), comment.Body.Trim(), token, CancellationToken.None).ConfigureAwait(true);
            comment.AuthorLabel = updated.AuthorLabel;
            comment.Body = updated.Body;
            comment.IsEditing = false;
        }
        catch { CommentError = "Your comment could not be updated."; }
    }

    /// <summary>
    /// Requires both a stored token and an open post, because the post's comment count is updated
    /// afterwards.
    /// </summary>
    private async Task DeleteCommentAsync(FeedbackComment comment)
    {
        if (comment is null || !FeedbackCommentTokenStore.TryGet(comment.Id, out var token) || SelectedFeedbackPost is null) return;
        try
        {
            await _portalApi.DeleteCommentAsync(comment.Id, token, CancellationToken.None).ConfigureAwait(true);
            PublicComments.Remove(comment);
            FeedbackCommentTokenStore.Remove(comment.Id);
            // Math.Max keeps the count at zero or above. For example, a count of 0 stays 0 rather
            // than becoming -1.
            ReplacePost(SelectedFeedbackPost, SelectedFeedbackPost with { CommentCount = Math.Max(0, SelectedFeedbackPost.CommentCount - 1) });
        }
        catch { CommentError = "Your comment could not be deleted."; }
    }

    /// <summary>
    /// Swaps a changed post into the board, re-ranks tiers across the list, and points the open
    /// detail at the re-tiered copy when it shows the same Id.
    /// </summary>
    private void ReplacePost(FeedbackBoardPost oldPost, FeedbackBoardPost newPost)
    {
        // IndexOf uses the type's default equality, so it finds oldPost only if the board still
        // holds an equal instance. When it is not found, only the detail is updated.
        var index = FeedbackItems.IndexOf(oldPost);
        if (index >= 0)
            FeedbackItems[index] = newPost;
        // A single changed count can move other posts between tiers, so every post on the board is
        // re-ranked, not just the one replaced.
        ReapplyFeedbackVoteTiers();

        // Takes the post from the collection after re-ranking so the detail gets the same tier as
        // the board. If the post was not on the board, newPost is used with its tier unchanged.
        var tieredPost = index >= 0 ? FeedbackItems[index] : newPost;
        if (SelectedFeedbackPost?.Id == oldPost.Id)
            SelectedFeedbackPost = tieredPost;
    }

    /// <summary>
    /// Writes the re-tiered copies back by index. The order of FeedbackItems stays the same, only
    /// each item's VoteTier may change.
    /// </summary>
    private void ReapplyFeedbackVoteTiers()
    {
        if (FeedbackItems.Count == 0)
            return;

        var tieredItems = ApplyVoteTiers(FeedbackItems).ToArray();
        for (var index = 0; index < tieredItems.Length; index++)
            FeedbackItems[index] = tieredItems[index];
    }

    /// <summary>
    /// Ranks the distinct positive vote counts in descending order. The top third (at least one
    /// count) becomes Most, counts up to two thirds become Medium, and the rest become Lowest.
    /// Posts with equal counts always share a tier, and zero or negative counts are always Lowest.
    /// </summary>
    private static IReadOnlyList<FeedbackBoardPost> ApplyVoteTiers(IEnumerable<FeedbackBoardPost> posts)
    {
        var loaded = posts.ToArray();
        if (loaded.Length == 0)
            return loaded;

        var positiveVoteCounts = loaded
            .Select(post => Math.Max(0, post.VoteCount))
            .Where(voteCount => voteCount > 0)
            .Distinct()
            .OrderDescending()
            .ToArray();
        // With no positive counts at all, for example every post at 0 votes, every post is Lowest.
        if (positiveVoteCounts.Length == 0)
            return loaded.Select(post => post with { VoteTier = FeedbackVoteTier.Lowest }).ToArray();

        // Example with distinct counts 9, 6, 4, 2, 1 (length 5): mostCutoff is ceil(5/3) = 2 and
        // mediumCutoff is max(3, ceil(10/3) = 4) = 4. So 9 and 6 are Most, 4 and 2 are Medium, and
        // 1 is Lowest. With one distinct count, that count is Most; with two, they are Most and
        // Medium.
        var mostCutoff = Math.Max(1, (int)Math.Ceiling(positiveVoteCounts.Length / 3d));
        var mediumCutoff = Math.Max(mostCutoff + 1, (int)Math.Ceiling(positiveVoteCounts.Length * 2d / 3d));
        var tiersByVoteCount = positiveVoteCounts
            .Select((voteCount, index) => (VoteCount: voteCount, Tier: index < mostCutoff
                ? FeedbackVoteTier.Most
                : index < mediumCutoff
                    ? FeedbackVoteTier.Medium
                    : FeedbackVoteTier.Lowest))
            .ToDictionary(entry => entry.VoteCount, entry => entry.Tier);

        // Each post is copied with its tier, and the input posts are left unchanged. The Count > 0
        // test keeps non-positive counts Lowest even though they are not in the dictionary.
        return loaded
            .Select(post => post with
            {
                VoteTier = post.VoteCount > 0 && tiersByVoteCount.TryGetValue(post.VoteCount, out var tier)
                    ? tier
                    : FeedbackVoteTier.Lowest
            })
            .ToArray();
    }

    private void PublicCommentsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(VisibleCommentCount));
        OnPropertyChanged(nameof(HasPublicComments));
    }

    /// <summary>
    /// Opens the list entry at once, then replaces it with the published copy from the API when one
    /// is returned.
    /// </summary>
    public async Task OpenUpdateDetailAsync(ProductUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);

        IsDetailLoading = true;
        SelectedUpdate = update;
        try
        {
            var publicUpdate = await _portalApi.GetUpdateAsync(_backendConfiguration.ProductSlug, update.Slug, CancellationToken.None).ConfigureAwait(true);
            SelectedUpdate = publicUpdate ?? update;
        }
        catch (Exception)
        {
            // On failure the list entry stays open, and the message appears as the shared
            // LoadError.
            LoadError = "This update is unavailable right now. Try refreshing in a moment.";
        }
        finally
        {
            IsDetailLoading = false;
        }
    }

    /// <summary>
    /// Validates the form into a draft, submits it once at a time, and on success shows the success
    /// state, issues a new idempotency key and reloads the board. Server errors go to a field error
    /// or the form error.
    /// </summary>
    public async Task SubmitAsync(CancellationToken cancellationToken = default)
    {
        if (IsSubmitting)
        {
            return;
        }

        // Clears errors from the previous attempt before validation, because validation only adds
        // errors and never removes them.
        ClearErrors();
        if (!TryCreateDraft(out var draft))
        {
            return;
        }

        // Linking the sources lets either the caller's token or CancelSubmission stop the request.
        // The using statement disposes the source when the method returns.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _submitCancellation = linkedCancellation;
        IsSubmitting = true;

        try
        {
            var result = await _submissionService
                .SubmitGuestFeedbackAsync(draft, linkedCancellation.Token)
                .ConfigureAwait(true);

            if (result.IsSuccess)
            {
                IsSuccess = true;
                // A new key is issued only after success, so the next, separate submission is not
                // mistaken for a repeat of this one.
                _idempotencyKey = Guid.NewGuid().ToString();
                OnPropertyChanged(nameof(IdempotencyKey));
                // Reloads the board after a successful submission; when another section is open,
                // the guard in RefreshFeedbackAsync makes this a no-op.
                await RefreshFeedbackAsync().ConfigureAwait(true);
                return;
            }

            ApplySubmissionError(result);
        }
        catch (OperationCanceledException) when (linkedCancellation.IsCancellationRequested)
        {
            // A cancelled submission returns quietly and sets no error. A cancellation not caused
            // by the linked source matches neither catch and reaches the caller.
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network errors are retryable but should not contact telemetry or diagnostics services.
            ApplySubmissionError(new FeedbackSubmissionResult(
                false,
                "TEMPORARILY_UNAVAILABLE",
                "Feedback submission is temporarily unavailable. Please try again later.",
                null,
                null));
        }
        finally
        {
            // Clears the field only if it still refers to this call's source, so a later
            // submission's source is never dropped.
            if (ReferenceEquals(_submitCancellation, linkedCancellation))
            {
                _submitCancellation = null;
            }

            IsSubmitting = false;
        }
    }

    /// <summary>
    /// Cancels the in-flight submission, the current section load and any pending search refresh
    /// together.
    /// </summary>
    public void CancelSubmission()
    {
        _submitCancellation?.Cancel();
        _loadCancellation?.Cancel();
        _searchDebounceCancellation?.Cancel();
    }

    /// <summary>
    /// Resets the form to an empty feature request, refreshes the environment summary from the
    /// provider, and issues a new idempotency key. Errors are cleared last, after the property
    /// changes.
    /// </summary>
    public void SubmitAnother()
    {
        Type = FeedbackPostType.FeatureRequest;
        Title = string.Empty;
        Description = string.Empty;
        GuestName = string.Empty;
        GuestEmail = string.Empty;
        RecognitionOptIn = false;
        PublicAttributionConsent = false;
        StepsToReproduce = string.Empty;
        ExpectedResult = string.Empty;
        ActualResult = string.Empty;
        Environment = _environmentSummaryProvider.GetSummary();
        DiagnosticsRequestMode = "none";
        DiagnosticsSummary = string.Empty;
        _idempotencyKey = Guid.NewGuid().ToString();
        OnPropertyChanged(nameof(IdempotencyKey));
        IsSuccess = false;
        ClearErrors();
    }

    /// <summary>
    /// Parses the section name case-insensitively. Text that does not parse leaves the section
    /// unchanged; Enum.TryParse also accepts numeric strings.
    /// </summary>
    private void SelectSection(string? section)
    {
        if (Enum.TryParse<FeedbackProductSection>(section, ignoreCase: true, out var parsed))
            SelectedSection = parsed;
    }

    /// <summary>
    /// ClearErrors runs even when the type is unchanged, because the Type setter clears errors only
    /// when the value actually changes.
    /// </summary>
    private void OpenComposer(FeedbackPostType type)
    {
        Type = type;
        IsSuccess = false;
        IsComposerOpen = true;
        ClearErrors();
    }

    /// <summary>
    /// Shared wrapper for section loads: it cancels any older load, records the new source, manages
    /// IsLoading and LoadError, and re-announces every empty-state and section flag afterwards,
    /// even when the load is cancelled or fails.
    /// </summary>
    private async Task RunLoadAsync(Func<CancellationToken, Task> load)
    {
        // Cancelling first makes the previous load's awaited API call stop, so its results do not
        // overwrite the newer section's data.
        _loadCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        IsLoading = true;
        LoadError = null;

        try
        {
            await load(cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer tab/filter request replaced this one.
        }
        catch (Exception)
        {
            LoadError = "Feedback, roadmap, and updates are unavailable right now. Try refreshing in a moment.";
        }
        finally
        {
            // A newer load may already have replaced the field, and only the load that owns the
            // current source clears it.
            if (ReferenceEquals(_loadCancellation, cancellation))
                _loadCancellation = null;

            // Runs for cancelled loads as well, so IsLoading is false once this load ends even if
            // a newer load started meanwhile.
            IsLoading = false;
            OnFeedbackCollectionsChanged();
            OnPropertyChanged(nameof(HasRoadmapEmptyState));
            OnPropertyChanged(nameof(HasUpdatesEmptyState));
            OnSectionStateChanged();
        }
    }

    /// <summary>
    /// Restarts the delay on every search change. Outside the feedback section, the pending refresh
    /// is cancelled and nothing new is scheduled.
    /// </summary>
    private void DebounceFeedbackSearch()
    {
        _searchDebounceCancellation?.Cancel();
        if (!IsFeedbackSection)
            return;

        var cancellation = new CancellationTokenSource();
        _searchDebounceCancellation = cancellation;
        _ = RefreshFeedbackAfterSearchDelayAsync(cancellation);
    }

    /// <summary>
    /// Logs only the exception's type name and message under a fixed event name and category; no
    /// stack trace is written.
    /// </summary>
    private static void LogActivationFailure(Exception ex)
    {
        DebugLog.LogDiagnostic(
            "feedback_activation_failed",
            $"[Feedback] Feedback pane activation failed: {ex.GetType().Name}: {ex.Message}",
            LogSeverity.Error,
            LogCategory.System,
            "FeedbackViewModel",
            "failure",
            errorCode: null);
    }

    /// <summary>
    /// Waits 350 ms and then refreshes the board unless a newer keystroke, a section change or
    /// CancelSubmission cancelled the source first. The method owns the source and disposes it when
    /// finished.
    /// </summary>
    private async Task RefreshFeedbackAfterSearchDelayAsync(CancellationTokenSource cancellation)
    {
        try
        {
            // Task.Delay throws OperationCanceledException as soon as the token is cancelled, so a
            // superseded search ends here without a request.
            await Task.Delay(TimeSpan.FromMilliseconds(350), cancellation.Token).ConfigureAwait(true);
            if (!cancellation.IsCancellationRequested)
                await RefreshFeedbackAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A newer keystroke or tab change replaced this request.
        }
        finally
        {
            // A newer keystroke may already have stored its own source, so the field is cleared
            // only when it still refers to this one.
            if (ReferenceEquals(_searchDebounceCancellation, cancellation))
                _searchDebounceCancellation = null;

            cancellation.Dispose();
        }
    }

    private void OnStatusFilterChanged()
    {
        OnPropertyChanged(nameof(IsAllStatusActive));
        OnPropertyChanged(nameof(IsReviewingStatusActive));
        OnPropertyChanged(nameof(IsPlannedStatusActive));
        OnPropertyChanged(nameof(IsInProgressStatusActive));
        OnPropertyChanged(nameof(IsCompletedStatusActive));
    }

    private void OnSortChanged()
    {
        OnPropertyChanged(nameof(IsTopSortActive));
        OnPropertyChanged(nameof(IsNewestSortActive));
    }

    /// <summary>
    /// Trims every field and writes the trimmed text back to the form, records each validation
    /// failure as a field error, builds the draft, and rejects it if its JSON exceeds 32,000 UTF-8
    /// bytes. The result is true only when there are no field errors.
    /// </summary>
    private bool TryCreateDraft(out FeedbackDraft? draft)
    {
        var type = Type;
        var title = Title.Trim();
        var description = Description.Trim();
        var guestName = GuestName.Trim();
        var guestEmail = GuestEmail.Trim();
        var steps = StepsToReproduce.Trim();
        var expected = ExpectedResult.Trim();
        var actual = ActualResult.Trim();
        var environment = Environment.Trim();
        var diagnosticsSummary = DiagnosticsSummary.Trim();
        // The mode is trimmed for the draft but, unlike the text fields, is not written back to
        // DiagnosticsRequestMode.
        var diagnosticsRequestMode = DiagnosticsRequestMode.Trim();

        // Trim before validation so values that will be submitted are the same values that were length checked.
        Title = title;
        Description = description;
        GuestName = guestName;
        GuestEmail = guestEmail;
        StepsToReproduce = steps;
        ExpectedResult = expected;
        ActualResult = actual;
        Environment = environment;
        DiagnosticsSummary = diagnosticsSummary;

        // The field keys come from nameof on the local variables, for example "title" and
        // "guestName", and must equal the keys in SetKnownFieldError. Renaming these locals would
        // make the errors stop showing.
        ValidateRequired(title, nameof(title), "Title is required.");
        ValidateRequired(description, nameof(description), "Description is required.");
        ValidateMaxLength(title, TitleMaxLength, nameof(title), $"Title must be {TitleMaxLength} characters or fewer.");
        ValidateMaxLength(description, DescriptionMaxLength, nameof(description), $"Description must be {DescriptionMaxLength} characters or fewer.");
        // Name and email are required only when recognition is on. Otherwise they may stay empty,
        // but any text entered is still length- and format-checked.
        if (RecognitionOptIn)
        {
            ValidateRequired(guestName, nameof(guestName), "Name is required when recognition is enabled.");
            ValidateRequired(guestEmail, nameof(guestEmail), "Email is required when recognition is enabled.");
        }

        // Both length checks run whether or not recognition is on. For example, a 121-character
        // name fails even when the name is optional.
        ValidateMaxLength(guestName, GuestNameMaxLength, nameof(guestName), $"Name must be {GuestNameMaxLength} characters or fewer.");
        ValidateMaxLength(guestEmail, GuestEmailMaxLength, nameof(guestEmail), $"Email must be {GuestEmailMaxLength} characters or fewer.");
        ValidateEmail(guestEmail);

        // Bug-only fields are checked only for bug reports. For a feature request, any text left
        // in them is ignored and sent as null.
        if (type == FeedbackPostType.BugReport)
        {
            ValidateMaxLength(steps, OptionalBugFieldMaxLength, "stepsToReproduce", $"Steps must be {OptionalBugFieldMaxLength} characters or fewer.");
            ValidateMaxLength(expected, OptionalBugFieldMaxLength, "expectedResult", $"Expected result must be {OptionalBugFieldMaxLength} characters or fewer.");
            ValidateMaxLength(actual, OptionalBugFieldMaxLength, "actualResult", $"Actual result must be {OptionalBugFieldMaxLength} characters or fewer.");
            ValidateMaxLength(environment, OptionalBugFieldMaxLength, nameof(environment), $"Environment must be {OptionalBugFieldMaxLength} characters or fewer.");
            ValidateMaxLength(diagnosticsSummary, OptionalBugFieldMaxLength, nameof(diagnosticsSummary), $"Diagnostics summary must be {OptionalBugFieldMaxLength} characters or fewer.");
        }

        // The draft is built even when field errors were found. Callers must rely on the return
        // value, not on the draft being non-null.
        draft = new FeedbackDraft(
            type,
            title,
            description,
            guestName,
            guestEmail,
            RecognitionOptIn,
            PublicAttributionConsent,
            type == FeedbackPostType.BugReport ? steps : null,
            type == FeedbackPostType.BugReport ? expected : null,
            type == FeedbackPostType.BugReport ? actual : null,
            type == FeedbackPostType.BugReport ? environment : null,
            type == FeedbackPostType.BugReport ? diagnosticsRequestMode : null,
            type == FeedbackPostType.BugReport ? diagnosticsSummary : null,
            _idempotencyKey);

        // Client-side sanity check. The API remains the authoritative validation boundary.
        if (Encoding.UTF8.GetByteCount(FeedbackSubmissionService.BuildRequestJson(draft)) > 32_000)
        {
            // The size limit applies to the serialized request. For example, a 10,000-character
            // description of multi-byte characters can pass the length check and still exceed
            // 32,000 bytes here.
            FormError = "Feedback is too long. Shorten the details and try again.";
            draft = null;
            return false;
        }

        // Returns false when any field error is set, including the email format error, which is
        // stored directly rather than through SetKnownFieldError.
        return !HasAnyFieldErrors;
    }

    /// <summary>
    /// Covers all nine field errors. FormError is handled separately, by the size check and by
    /// ApplySubmissionError.
    /// </summary>
    private bool HasAnyFieldErrors => HasTitleError ||
                                      HasDescriptionError ||
                                      HasGuestNameError ||
                                      HasGuestEmailError ||
                                      HasStepsToReproduceError ||
                                      HasExpectedResultError ||
                                      HasActualResultError ||
                                      HasEnvironmentError ||
                                      HasDiagnosticsSummaryError;

    /// <summary>
    /// Whitespace-only text counts as missing, and the error is stored under the given contract
    /// key.
    /// </summary>
    private void ValidateRequired(string? value, string field, string message)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            SetKnownFieldError(field, message);
        }
    }

    private void ValidateMaxLength(string value, int maxLength, string field, string message)
    {
        if (value.Length > maxLength)
        {
            SetKnownFieldError(field, message);
        }
    }

    /// <summary>
    /// Blank email is allowed here; whether it is required is checked separately under recognition.
    /// The MailAddress constructor throws FormatException for text it cannot parse.
    /// </summary>
    private void ValidateEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }

        try
        {
            var parsed = new MailAddress(email);
            if (!string.Equals(parsed.Address, email, StringComparison.OrdinalIgnoreCase))
            {
                GuestEmailError = "Enter a valid email address.";
            }
        }
        catch (FormatException)
        {
            GuestEmailError = "Enter a valid email address.";
        }
    }

    /// <summary>
    /// Shows a server rejection: it keeps the request id for support, uses a generic message when
    /// the server sends none, and shows the message on the named field when the key is known or on
    /// the form otherwise.
    /// </summary>
    private void ApplySubmissionError(FeedbackSubmissionResult result)
    {
        RequestId = result.RequestId;
        var message = string.IsNullOrWhiteSpace(result.ErrorMessage)
            ? "Feedback could not be submitted. Please try again."
            : result.ErrorMessage;

        // Field names from the backend are stable camelCase contract keys. If the server returns an unknown key, keep the error visible in the form instead of inventing crash-prone lookups.
        if (!string.IsNullOrWhiteSpace(result.ErrorField) && SetKnownFieldError(result.ErrorField, message))
        {
            return;
        }

        FormError = message;
    }

    /// <summary>
    /// Maps a camelCase contract key to its error property. The return value tells
    /// ApplySubmissionError whether the key was recognised, and an unknown key returns false
    /// without setting anything.
    /// </summary>
    private bool SetKnownFieldError(string field, string message)
    {
        switch (field)
        {
            case "title":
                TitleError = message;
                return true;
            case "description":
                DescriptionError = message;
                return true;
            case "guestName":
                GuestNameError = message;
                return true;
            case "guestEmail":
                GuestEmailError = message;
                return true;
            case "stepsToReproduce":
                StepsToReproduceError = message;
                return true;
            case "expectedResult":
                ExpectedResultError = message;
                return true;
            case "actualResult":
                ActualResultError = message;
                return true;
            case "environment":
                EnvironmentError = message;
                return true;
            case "diagnosticsSummary":
                DiagnosticsSummaryError = message;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Clears every form-level and field-level error, plus the request id and the clipboard status,
    /// so an old message never carries over into a new attempt or form type.
    /// </summary>
    private void ClearErrors()
    {
        FormError = null;
        RequestId = null;
        TitleError = null;
        DescriptionError = null;
        GuestNameError = null;
        GuestEmailError = null;
        StepsToReproduceError = null;
        ExpectedResultError = null;
        ActualResultError = null;
        EnvironmentError = null;
        DiagnosticsSummaryError = null;
        DiagnosticsCopyStatus = null;
    }

    /// <summary>
    /// Stores the error through SetProperty and, only when it changed, raises the matching Has
    /// flag. A property name without a mapping raises a notification with a null name.
    /// </summary>
    private bool SetFieldError(ref string? field, string? value, string propertyName)
    {
        if (!SetProperty(ref field, value, propertyName))
        {
            return false;
        }

        OnPropertyChanged(propertyName switch
        {
            nameof(TitleError) => nameof(HasTitleError),
            nameof(DescriptionError) => nameof(HasDescriptionError),
            nameof(GuestNameError) => nameof(HasGuestNameError),
            nameof(GuestEmailError) => nameof(HasGuestEmailError),
            nameof(StepsToReproduceError) => nameof(HasStepsToReproduceError),
            nameof(ExpectedResultError) => nameof(HasExpectedResultError),
            nameof(ActualResultError) => nameof(HasActualResultError),
            nameof(EnvironmentError) => nameof(HasEnvironmentError),
            nameof(DiagnosticsSummaryError) => nameof(HasDiagnosticsSummaryError),
            _ => null
        });
        return true;
    }

    /// <summary>
    /// Copies a fresh summary from the provider, not the possibly edited Environment field. Any
    /// exception from the clipboard call becomes a status message instead of propagating.
    /// </summary>
    private void CopyDiagnosticsSummary()
    {
        try
        {
            System.Windows.Clipboard.SetText(_environmentSummaryProvider.GetSummary());
            DiagnosticsCopyStatus = "Diagnostics summary copied.";
        }
        catch (Exception)
        {
            DiagnosticsCopyStatus = "Diagnostics summary could not be copied.";
        }
    }

    /// <summary>
    /// Groups every notification that depends on the feedback list's contents, so callers that
    /// refill FeedbackItems make one call.
    /// </summary>
    private void OnFeedbackCollectionsChanged()
    {
        OnPropertyChanged(nameof(HasFeedbackItems));
        OnPropertyChanged(nameof(HasFeedbackEmptyState));
        OnPropertyChanged(nameof(FeedbackEmptyTitle));
        OnPropertyChanged(nameof(FeedbackEmptyMessage));
        OnSectionStateChanged();
    }

    /// <summary>
    /// The per-section loading and error flags combine IsLoading or HasLoadError with the selected
    /// section, so they must be raised whenever any of these changes.
    /// </summary>
    private void OnSectionStateChanged()
    {
        OnPropertyChanged(nameof(IsFeedbackLoadingState));
        OnPropertyChanged(nameof(IsRoadmapLoadingState));
        OnPropertyChanged(nameof(IsUpdatesLoadingState));
        OnPropertyChanged(nameof(HasFeedbackLoadError));
        OnPropertyChanged(nameof(HasRoadmapLoadError));
        OnPropertyChanged(nameof(HasUpdatesLoadError));
    }

    /// <summary>
    /// Failures to launch are swallowed on purpose, so a missing browser association produces no
    /// dialog.
    /// </summary>
    private static void OpenWebsite(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the user's default browser rather
            // than be started as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Link navigation must never create a blocking support dialog.
        }
    }
}
