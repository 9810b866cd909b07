/*
 * Backs a dialog that files the selected Outlook attachment into an M-Files vault, either as a new
 * document or as a new version of a document the user finds by search. SearchDocumentsAsync fills
 * DocumentModels from the search service. The view then sets SelectedDocument and calls
 * LoadTabsAsync, which copies that document's properties into MetadataPropertyModels and, while
 * the preview tab is selected, fetches a preview image through a per-search cache. Each long
 * operation calls Loading(true) first and Loading(false) in a finally block, so the view is
 * enabled again even when an exception escapes to the caller.
 */
using MFilesAPI;
using IxreDex.Analytics;
using IxreDex.Exceptions;
using IxreDex.Helpers;
using IxreDex.Models;
using IxreDex.Properties;
using IxreDex.Services;
using NLog;
using Outlook = Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace IxreDex.ViewModels
{
    public class FileAsVersionViewModel : ViewModelBase
    {
        /// <summary>
        /// Vault used by searching, previewing and filing alike; set once from the constructor.
        /// </summary>
        private readonly string selectedVaultId;
        private readonly Properties.Settings settings;
        private readonly ISearchService searchService;
        private readonly FilingService filingService;
        private static readonly Logger logger = LogHelper.Logger;
        /// <summary>
        /// Preview images keyed by document id, so going back to a result already previewed does
        /// not fetch it again; emptied by each new search together with the result list.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> previewImagesCache;
        /// <summary>
        /// Passed to the search service as the number of results to request.
        /// </summary>
        private const int TopSearchCountResults = 10;

        private Visibility loadingVisibility;
        private string loadingMessage;
        private bool mainViewIsEnabled;
        private MetadataModel selectedDocument;
        private string searchText;
        private bool isPreviewTabSelected;
        private int tabSelectedIndex;
        private BitmapImage previewImage;
        private Outlook.Attachment attachment;
        private readonly AnalyticsService analyticsService;
        private readonly MFilesClientService mFilesClientService;

        /// <summary>
        /// Services are read from Globals.ThisAddIn, so the add-in must be loaded before this view
        /// model is built. The two collections are created once here and never replaced, so
        /// bindings keep the same instances while searches clear and refill them.
        /// </summary>
        public FileAsVersionViewModel(string vaultId, Outlook.Attachment attachment)
        {
            selectedVaultId = vaultId;
            this.attachment = attachment;
            settings = Globals.ThisAddIn.Settings;
            searchService = Globals.ThisAddIn.SearchService;
            filingService = Globals.ThisAddIn.FilingService;
            analyticsService = AnalyticsService.GetInstance(null, null);
            mFilesClientService = new MFilesClientService();
            previewImagesCache = new Dictionary<string, BitmapImage>();
            DocumentModels = new ObservableCollection<MetadataModel>();
            MetadataPropertyModels = new ObservableCollection<MetadataPropertyModel>();
        }

        public ObservableCollection<MetadataModel> DocumentModels { get; }

        public ObservableCollection<MetadataPropertyModel> MetadataPropertyModels { get; }

        public MetadataModel SelectedDocument
        {
            get => selectedDocument;
            set
            {
                // PropertyChanged is raised only on a real change, so assigning the same value
                // does not refresh bindings; every setter below follows this pattern.
                if (selectedDocument != value)
                {
                    selectedDocument = value;
                    OnPropertyChanged(nameof(SelectedDocument));
                }
            }
        }

        public int TabSelectedIndex
        {
            get => tabSelectedIndex;
            set
            {
                if (tabSelectedIndex != value)
                {
                    tabSelectedIndex = value;
                    OnPropertyChanged(nameof(TabSelectedIndex));
                }
            }
        }

        public BitmapImage PreviewImage
        {
            get => previewImage;
            set
            {
                if (previewImage != value)
                {
                    previewImage = value;
                    OnPropertyChanged(nameof(PreviewImage));
                }
            }
        }

        public bool IsPreviewTabSelected
        {
            get => isPreviewTabSelected;
            set
            {
                if (isPreviewTabSelected != value)
                {
                    isPreviewTabSelected = value;
                    OnPropertyChanged(nameof(IsPreviewTabSelected));
                }
            }
        }
        public string SearchText
        {
            get => searchText;
            set
            {
                if (searchText != value)
                {
                    searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                }
            }
        }

        public bool MainViewIsEnabled
        {
            get => mainViewIsEnabled;
            set
            {
                if (mainViewIsEnabled != value)
                {
                    mainViewIsEnabled = value;
                    OnPropertyChanged(nameof(MainViewIsEnabled));
                }
            }
        }

        public Visibility LoadingVisibility
        {
            get => loadingVisibility;
            set
            {
                if (loadingVisibility != value)
                {
                    loadingVisibility = value;
                    OnPropertyChanged(nameof(LoadingVisibility));
                }
            }
        }

        public string LoadingMessage
        {
            get => loadingMessage;
            set
            {
                if (loadingMessage != value)
                {
                    loadingMessage = value;
                    OnPropertyChanged(nameof(LoadingMessage));
                }
            }
        }

        /// <summary>
        /// Filing name of the Outlook attachment.
        /// </summary>
        public string AttachmentFilingName => attachment.FileName;
        /// <summary>
        /// Computed from SelectedDocument, but that setter does not raise it; LoadTabsAsync raises
        /// it explicitly. With no selection, a null file name is passed to DocumentHelper.
        /// </summary>
        public bool CanPreviewDocument => DocumentHelper.CanPreviewDocument(SelectedDocument?.FileNameWithExtension);
        /// <summary>
        /// Text for the disabled preview tab; null when preview is possible, so no tooltip shows.
        /// </summary>
        public string DisabledPreviewToolTip
        {
            get
            {
                if (!CanPreviewDocument)
                {
                    return Resources.IxreDex.CannotPreview;
                }

                return null;
            }
        }

        /// <summary>
        /// Starts an asynchronous process to file outlook attachment as a new document
        /// </summary>
        public async Task FileAsNewAttachmentAsync()
        {
            Loading(true);
            LoadingMessage = Resources.IxreDex.LoadingFiling;

            try
            {
                // Unlike FileAsVersionAttachmentAsync, no document id is passed, so the attachment
                // is filed as a new document. Exceptions propagate to the caller after the finally
                // block restores the view.
                await filingService.FileAttachmentAsync(GetFileEmailSetup(), Globals.ThisAddIn.SelectedMailItem, attachment);

                // because SendTo operation is fast
                await Task.Delay(2000);
            }
            finally
            {
                Loading(false);
            }
        }

        /// <summary>
        /// Starts an asynchronous process to file outlook attachment to the selected document as Version.
        /// </summary>
        /// <returns>True if filed successfully.</returns>
        public async Task<bool> FileAsVersionAttachmentAsync()
        {
            Loading(true);
            LoadingMessage = Resources.IxreDex.LoadingFiling;

            try
            {
                // The selected document's id names the document that receives the attachment as a
                // new version, so a document must be selected before this is called. The only
                // return is true; a failure reaches the caller as an exception.
                await filingService.FileAttachmentAsync(GetFileEmailSetup(), Globals.ThisAddIn.SelectedMailItem, attachment, selectedDocument.DocumentId);
                return true;
            }
            finally
            {
                Loading(false);
            }
        }

        /// <summary>
        /// The filing setup from the settings, in the vault this dialog searches.
        /// </summary>
        private FileEmailSetupModel GetFileEmailSetup()
        {
            var fileEmailSetup = SettingsHelper.GetFileEmailSetupModelFromSettings();
            // Overrides the vault id in the model read from settings, so filing targets the vault
            // this dialog searched.
            fileEmailSetup.VaultId = selectedVaultId;
            return fileEmailSetup;
        }

        public async Task SearchDocumentsAsync()
        {
            try
            {
                // A blank query returns before anything is cleared, so the previous results stay.
                // The finally block still calls Loading(false), which only leaves the view
                // enabled.
                if (string.IsNullOrWhiteSpace(searchText))
                {
                    return;
                }

                Loading(true);
                LoadingMessage = Resources.IxreDex.LoadingSearching;

                // clear selected document and preview image
                SelectedDocument = null;
                PreviewImage = null;

                // Results and cached previews are cleared together because the cache is keyed by
                // document ids from the previous result set.
                DocumentModels.Clear();
                previewImagesCache.Clear();

                // With no vault id, the list stays empty and no search runs.
                if (string.IsNullOrWhiteSpace(selectedVaultId))
                {
                    return;
                }

                var searchResult = await searchService.SearchDocumentsAsync(selectedVaultId, SearchText, TopSearchCountResults);

                foreach (var item in searchResult)
                {
                    DocumentModels.Add(item);
                }
            }
            finally
            {
                Loading(false);
            }
        }

        /// <summary>
        /// Search and load document if any properties or preview.
        /// </summary>
        public async Task LoadTabsAsync()
        {
            try
            {
                Loading(true);
                LoadingMessage = Resources.IxreDex.LoadingTabs;

                // The preview is fetched only while its tab is showing. If the new selection
                // cannot be previewed, the view switches back to the first tab instead.
                if (IsPreviewTabSelected)
                {
                    if (CanPreviewDocument)
                    {
                        PreviewImage = await GetPreviewImageAsync();
                    }
                    else
                    {
                        TabSelectedIndex = 0;
                    }
                }

                // Properties are reloaded on every call; with no document selected, the list is
                // left empty.
                MetadataPropertyModels.Clear();

                if (selectedDocument != null && selectedDocument.Properties != null)
                {
                    foreach (var item in selectedDocument.Properties)
                    {
                        MetadataPropertyModels.Add(item);
                    }
                }
                // These two depend on SelectedDocument, so they are raised here after the
                // selection has been loaded.
                OnPropertyChanged(nameof(CanPreviewDocument));
                OnPropertyChanged(nameof(DisabledPreviewToolTip));
            }
            finally
            {
                Loading(false);
            }
        }

        /// <summary>
        /// Gets the preview image of the selected document, using the cache when possible.
        /// </summary>
        /// <returns>Bitmap image within an asynchronous operation.</returns>
        private async Task<BitmapImage> GetPreviewImageAsync()
        {
            if (SelectedDocument == null)
            {
                return null;
            }

            var objId = SelectedDocument.DocumentId;

            if (previewImagesCache.TryGetValue(objId, out BitmapImage preview))
            {
                return preview;
            }

            var vault = await mFilesClientService.GetVaultAsync(selectedVaultId);
            var img = await DocumentHelper.GetPreviewAsync(objId, SelectedDocument?.FileNameWithExtension, vault);

            // Whatever GetPreviewAsync returns is stored, so later requests for this id during the
            // same search are served from the cache.
            previewImagesCache.Add(objId, img);

            return img;
        }

        /// <summary>
        /// Change visibility and enabled state of controls in accordance to loading task.
        /// </summary>
        /// <param name="isEnabled">True if loading is active, otherwise false.</param>
        public void Loading(bool isEnabled)
        {
            // True shows the overlay and disables the main view. False hides the overlay as
            // Hidden, which keeps its layout space, and enables the view again.
            if (isEnabled)
            {
                LoadingVisibility = Visibility.Visible;
                MainViewIsEnabled = false;
            }
            else
            {
                LoadingVisibility = Visibility.Hidden;
                MainViewIsEnabled = true;
            }
        }        

        /// <summary>
        /// Saves the Outlook attachment to a temporary location.
        /// </summary>
        /// <returns>Temporary path of the saved attachment.</returns>
        public async Task<string> GetAttachementTempPath()
        {
            // Saves the attachment given to the constructor; the returned path is whatever
            // AttachmentHelper.TrySaveAsync yields.
            return await AttachmentHelper.TrySaveAsync(attachment);
        }
    }
}
