/*
 * Shows a modal Blazor upload dialog that sends browser-picked files or natively dropped files and
 * folders to the server's drag-drop document endpoint, one multipart POST per file, with at most
 * ten progress bars visible at a time. ShowUploadWindowAsync starts a run. It cancels any earlier
 * run, waits for the helper client connection, and may collect per-file values through
 * DropDocumentsWindow. It then starts one ProgressTracker per file and awaits them all. Each run
 * owns its own CancellationTokenSource, and after each await the code compares that source by
 * reference with _cancellation, so a superseded run stops touching shared state. On success the
 * source moves to _completedUploadCancellation, and OnAfterRenderAsync hands the results to
 * ProfileCardModel.ExecuteFileDropAsync before closing the window.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.IO;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.ProfileCard.Model;
using SeltavanFile = PririDex.Common.IO.SeltavanFile;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls {
	/// <summary>
	/// Holds the state of at most one active run and one finished run awaiting hand-off; every
	/// public entry point resets or replaces that state.
	/// </summary>
	public class UploadWindow : ComponentBase, IAsyncDisposable {
		/// <summary>
		/// WaitForHelperAsync polls every 500 ms until this deadline, so it makes roughly 60
		/// attempts before giving up.
		/// </summary>
		private static readonly TimeSpan _helperWaitTimeout = TimeSpan.FromSeconds(30);
		private int _currentThreadCount = 0;
		/// <summary>
		/// True once a run ends without cancellation or failure; it enables Ok, disables the cancel
		/// button and, together with _completedUploadCancellation, makes OnAfterRenderAsync perform
		/// the hand-off.
		/// </summary>
		private bool _isFinished = false;
		private BasicObject? _basicObject;
		private string? _source;
		private List<SeltavanIoItem>? _uploadedItems;
		/// <summary>
		/// Source of the run in progress, or null when none; methods compare their own source
		/// against it by reference to detect that a newer run or a cancel replaced them.
		/// </summary>
		private CancellationTokenSource? _cancellation;
		/// <summary>
		/// Source of a run that finished; its presence marks a pending hand-off, and it is disposed
		/// on accept or when the next run starts.
		/// </summary>
		private CancellationTokenSource? _completedUploadCancellation;
		private const int MaxVisibleProgress = 10;
		private bool IsVisible { get; set; } = false;
		
		[Inject]
		private IAccountManagement StateProvider { get; set; } = null!;
		[Inject]
		private IImageCacheService ImageCacheService { get; set; } = null!;
		[Inject]
		private IHelperService HelperService { get; set; } = null!;
		[Inject]
		private ICameraService CameraService { get; set; } = null!;
		[Inject]
		private SplashScreenHandler Splash { get; set; } = null!;
		[Inject]
		private MemoryLogger Logger { get; set; } = null!;
		[Inject]
		private ThemeFactory ThemesFactory { get; set; } = null!;
		[Inject]
		private Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
		[Inject]
		private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
		[Inject]
		private ClipboardService ClipboardService { get; set; } = null!;
		[Inject]
		private BasicObjectManager Bom { get; set; } = null!;

		[Inject]
		private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = null!;
		[Inject]
		private IJSRuntime Js { get; set; } = null!;
		private string _jobId = string.Empty;
		/// <summary>
		/// Keyed by the item index within a run; each ProgressTracker replaces its own entry and
		/// BuildRenderTree reads the entries of the visible slots.
		/// </summary>
		private ConcurrentDictionary<int, UploadProgressInfo> _progress = new ConcurrentDictionary<int, UploadProgressInfo>();
		// Active slots (max 10, synchronized via _slotLock)
		private HashSet<int> _visibleSlots = new HashSet<int>();
		/// <summary>
		/// Indexes beyond the first ten, in start order; a finished tracker passes its visible
		/// place to the next index dequeued here.
		/// </summary>
		private Queue<int> _pendingSlots = new Queue<int>();
		private readonly object _slotLock = new();

		// Drag-drop window rendered by the UploadWindow; its values are shared across all uploads of one drop action.
		private DropDocumentsWindow? _dropWindow;
		/// <summary>
		/// Values from DropDocumentsWindow keyed by the file key given to the dialog (the browser
		/// file name or the native TempFileName), serialized to JSON for the hand-off.
		/// </summary>
		private Dictionary<string, Dictionary<string, object?>>? _collectedFileValues;
		/// <summary>
		/// Set only when a successful run started at least one upload; together with
		/// _profileCardModel it triggers the hand-off in OnAfterRenderAsync.
		/// </summary>
		private bool _hasCompletedFileUploads;
		/// <summary>
		/// Set when an upload of the current run was refused or failed. The run then ends without
		/// the hand-off.
		/// </summary>
		private volatile bool _uploadFailed;
		private ProfileCardModel? _profileCardModel;
		/// <summary>
		/// While true, the window shows the waiting-for-database message during the helper polling.
		/// </summary>
		private bool _isWaitingForHelper;

		/// <summary>
		/// Renders the modal window with one UploadProgress per visible slot, the Ok and cancel
		/// buttons, and the DropDocumentsWindow whose instance is captured for value collection.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder) {
			builder.AddMarkupContent(0, "<style>\r\n    .message-box {\r\n        display: flex;\r\n        align-items: center;\r\n        padding: 10px;\r\n        margin: 5px;\r\n    }\r\n\r\n    .icon-container {\r\n        padding-right: 10px;\r\n    }\r\n\r\n    .text-container {\r\n        flex-grow: 1;\r\n    }\r\n</style>\r\n\r\n\r\n");
			builder.OpenComponent<TelerikWindow>(1);
			builder.AddComponentParameter(2, "Class", "smmeddagebox-window");
			builder.AddComponentParameter(3, "Modal", true);
			builder.AddComponentParameter(4, "PersistContent", false);
			builder.AddComponentParameter(5, "Visible", IsVisible);
			// Keeps IsVisible in step when the window closes itself, so the next render does not
			// reopen it.
			builder.AddComponentParameter(6, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
			builder.AddAttribute(7, "WindowTitle", (RenderFragment)(titleBuilder => {
				titleBuilder.AddMarkupContent(8, "\r\n        Upload\r\n    ");
			}));
			builder.AddAttribute(9, "WindowContent", (RenderFragment)(contentBuilder => {
				contentBuilder.OpenElement(10, "div");
				contentBuilder.AddAttribute(11, "class");
				if (_isWaitingForHelper) {
					contentBuilder.AddMarkupContent(12, "<div class=\"message-box\">Warte auf die Verbindung zur Datenbank ...</div>");
				}
				// Iterates a snapshot because trackers change _visibleSlots under _slotLock; a
				// slot whose tracker has not yet written a _progress entry draws nothing.
				foreach (var slot in _visibleSlots.ToList()) {
					if (_progress.TryGetValue(slot, out var progressInfo)) {
						contentBuilder.OpenComponent<UploadProgress>(13);
						contentBuilder.AddComponentParameter(14, "ProgressText", progressInfo.FileName);
						contentBuilder.AddComponentParameter(15, "Value", progressInfo.Progress);
						contentBuilder.AddComponentParameter(16, "IsLabelVisible", true);
						contentBuilder.CloseComponent();
					}
				}
				contentBuilder.CloseElement();
				contentBuilder.AddMarkupContent(17, "\r\n\r\n        ");
				contentBuilder.OpenElement(18, "div");
				contentBuilder.AddAttribute(19, "style", "display: flex; width: 100%; height: 40px; align-items: center; justify-content: flex-end;");
				contentBuilder.OpenElement(20, "div");
				contentBuilder.AddAttribute(21, "style", "margin-right: 10px; margin-left: 10px;");
				contentBuilder.OpenComponent<CoButton>(22);
				// Ok and cancel always have opposite enabled states, so exactly one of them can be
				// clicked.
				contentBuilder.AddComponentParameter(23, "Enabled", _isFinished);
				contentBuilder.AddComponentParameter(24, "Caption", "Ok");
				contentBuilder.AddComponentParameter(25, "Width", 100);
				contentBuilder.AddComponentParameter(26, "Height", 32);
				contentBuilder.AddComponentParameter(27, "ButtonIconPosition", IconPosition.Center);
				contentBuilder.AddComponentParameter(28, "ButtonTextPosition", TextPosition.Center);
				contentBuilder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
				contentBuilder.CloseComponent();
				contentBuilder.CloseElement();
				contentBuilder.AddMarkupContent(30, "\r\n            \r\n            ");
				contentBuilder.OpenElement(31, "div");
				contentBuilder.AddAttribute(32, "style", "margin-left: 10px;");
				contentBuilder.OpenComponent<CoButton>(33);
				contentBuilder.AddComponentParameter(34, "Enabled", !_isFinished);
				contentBuilder.AddComponentParameter(35, "Caption", "Abbrechen");
				contentBuilder.AddComponentParameter(36, "Width", 100);
				contentBuilder.AddComponentParameter(37, "Height", 32);
				contentBuilder.AddComponentParameter(38, "ButtonIconPosition", IconPosition.Center);
				contentBuilder.AddComponentParameter(39, "ButtonTextPosition", TextPosition.Center);
				contentBuilder.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
				contentBuilder.CloseComponent();
				contentBuilder.CloseElement();
				contentBuilder.CloseElement();
			}));
			builder.CloseComponent();
			builder.AddMarkupContent(41, "\r\n\r\n");
			builder.OpenComponent<DropDocumentsWindow>(42);
			// The reference is assigned when the component is rendered; until then _dropWindow is
			// null and ShouldCollectDropValues returns false.
			builder.AddComponentReferenceCapture(43, value => _dropWindow = (DropDocumentsWindow)value);
			builder.CloseComponent();
		}

		public async Task ShowUploadWindowAsync(string jobId, InputFileChangeEventArgs e, ProfileCardModel profileCardModel,
			BasicObject basicObject, string source)
		{
			// The new source is installed before the old one is cancelled, so the old run's
			// reference checks already fail when its continuations resume.
			var uploadCancellation = new CancellationTokenSource();
			var previousCancellation = _cancellation;
			_cancellation = uploadCancellation;
			if (previousCancellation != null && !previousCancellation.IsCancellationRequested) {
				await previousCancellation.CancelAsync();
				previousCancellation.Dispose();
			}
			// Another call may have installed its own source during the await; this call then
			// belongs to a superseded run and stops.
			if (!ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}
			// Clears everything the previous run left, including an unaccepted completed source,
			// before this run fills in its own values.
			_isFinished = false;
			_completedUploadCancellation?.Dispose();
			_completedUploadCancellation = null;
			_jobId = jobId;
			_profileCardModel = profileCardModel;
			_basicObject = basicObject;
			_source = source;
			_collectedFileValues = null;
			_hasCompletedFileUploads = false;
			_uploadFailed = false;
			
			var _fileNames = new List<string>();
			var itemIdx = 0;
			IsVisible = true;
			this._currentThreadCount = 0;
			_visibleSlots.Clear();
			_pendingSlots.Clear();

			// Renders first so the window appears before the possibly long wait for the helper.
			await InvokeAsync(StateHasChanged);
			if (!ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}

			// Without a helper connection the dropped items are cleared so a later call does not
			// upload them, the run is cancelled and an error box is shown.
			if (!await WaitForHelperAsync(uploadCancellation)) {
				if (!ReferenceEquals(_cancellation, uploadCancellation)) {
					return;
				}
				ConfigurationHelper.DroppedSource = DroppedItemSource.FilesFromFileDialog;
				ConfigurationHelper.DroppedFilesAndFolders?.Clear();
				await CancelUploadAsync(uploadCancellation);
				if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox) {
					await messageBox.ShowMessageBoxAsync("Der Client hat die Verbindung zur Datenbank verloren. Die Dokumente wurden nicht angelegt. Bitte starten Sie neu.", MessageType.Error, MessageBoxButtons.Ok);
				}
				return;
			}
			
			var taskList = new List<Task>();
			// Native dropped items take precedence over the browser files in e; DoFileUploads
			// finishes or cancels the run itself, so this method returns at once.
			if (ConfigurationHelper.DroppedFilesAndFolders != null && ConfigurationHelper.DroppedFilesAndFolders.Count > 0) {
				ConfigurationHelper.DroppedSource = DroppedItemSource.FilesFromFileDialog;
				await DoFileUploads(jobId, uploadCancellation);
				return;
			} else if(OsTypeHelper.OsType == Common.Enum.OsType.Linux && ConfigurationHelper.DroppedSource == DroppedItemSource.WPFFilesAndFolders) {
				ConfigurationHelper.DroppedSource = DroppedItemSource.FilesFromFileDialog;
				IsVisible = false;
				_cancellation = null;
				_completedUploadCancellation = uploadCancellation;
				_isFinished = true;
				await InvokeAsync(StateHasChanged);
				return;
			}
			// Every path resets the source to the file dialog, so the next change event is treated
			// as browser files unless something sets it again.
			ConfigurationHelper.DroppedSource = DroppedItemSource.FilesFromFileDialog;
			// Passing FileCount as the maximum keeps GetMultipleFiles from throwing when more than
			// its default of 10 files were chosen.
			var files = e.GetMultipleFiles(e.FileCount);
			if (files.Count == 0) {
				await CancelUploadAsync(uploadCancellation);
				return;
			}
			// For browser files the name serves as both the dialog key and the display name, and
			// UploadTask later sends the same name.
			if (ShouldCollectDropValues()) {
				var dropItems = new List<(string File, string DisplayName)>();
				foreach (var browserFile in files) {
					dropItems.Add((browserFile.Name, browserFile.Name));
				}
				var result = await _dropWindow.CollectAsync(_basicObject.GetKey(), dropItems);
				// Superseded means a newer collection took over the dialog; returning without
				// cancelling leaves the shared state to the newer run.
				if (result.Outcome == DropDocumentsWindow.DropCollectOutcome.Superseded || !ReferenceEquals(_cancellation, uploadCancellation)) {
					return;
				}
				if (result.Outcome == DropDocumentsWindow.DropCollectOutcome.Cancel) {
					await CancelUploadAsync(uploadCancellation);
					return;
				}
				_collectedFileValues = result.FileValues;
			}
			// Indexes follow file order and the first ten become visible; with 13 files, 0 to 9
			// are shown and 10, 11 and 12 wait in the queue.
			foreach(var file in files) {
				_fileNames.Add(file.Name);
				var thisItemIdx = itemIdx;
				this._currentThreadCount++;
				lock (this._slotLock) {
					if (this._visibleSlots.Count < MaxVisibleProgress) {
						this._visibleSlots.Add(thisItemIdx);
					} else {
						this._pendingSlots.Enqueue(thisItemIdx);
					}
				}
				taskList.Add(ProgressTracker(jobId, thisItemIdx, file, null, uploadCancellation));
				
				itemIdx++;
			}

			// ProgressTracker catches its own exceptions, so this await completes once every
			// tracker has ended, successful or not.
			await Task.WhenAll(taskList.ToArray());
			if (!ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}
			// One failed upload cancels the whole run, so no hand-off happens for the files that
			// did succeed.
			if (_uploadFailed) {
				await CancelUploadAsync(uploadCancellation);
				if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox) {
					await messageBox.ShowMessageBoxAsync("Der Upload ist fehlgeschlagen. Die Dokumente wurden nicht angelegt.", MessageType.Error, MessageBoxButtons.Ok);
				}
				return;
			}
			// Moving the source from _cancellation to _completedUploadCancellation and rendering
			// is what lets OnAfterRenderAsync run the hand-off.
			_hasCompletedFileUploads = taskList.Count > 0;
			_cancellation = null;
			_completedUploadCancellation = uploadCancellation;
			_isFinished = true;
			await InvokeAsync(StateHasChanged);
		}
		/// <summary>
		/// Asks for confirmation when the dropped tree counts more than 20 items; Yes uploads, and
		/// No finishes the run without uploading, with the same end state as the Linux path.
		/// </summary>
		private async Task DoFileUploads(string jobId, CancellationTokenSource uploadCancellation) {
			if (ConfigurationHelper.DroppedFilesAndFolders == null || !ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}

			// The count includes folders as well as files, see CountMaxItems.
			int maxItems = 20;
			if (CountMaxItems(ConfigurationHelper.DroppedFilesAndFolders, maxItems)) {
				var messageBox = StateProvider.GetMessageBoxHandler() as SmMessageBox;
				if (messageBox != null) {
					await messageBox.ShowMessageBoxAsync("Es werden mehr als " + maxItems + " Elemente hochgeladen. Dies kann sehr lange dauern. Möchten Sie den Vorgang fortsetzen?", MessageType.Warning, MessageBoxButtons.YesNo,
						null,
						async (text) => {
							if (text == DialogResult.Yes) {
								await DoFileUpload(jobId, uploadCancellation);
							} else if (ReferenceEquals(_cancellation, uploadCancellation)) {
								ConfigurationHelper.DroppedSource = DroppedItemSource.FilesFromFileDialog;
								ConfigurationHelper.DroppedFilesAndFolders.Clear();
								IsVisible = false;
								_cancellation = null;
								_completedUploadCancellation = uploadCancellation;
								_isFinished = true;
								await InvokeAsync(StateHasChanged);
							}
						},
						null);
				}
			} else {
				await DoFileUpload(jobId, uploadCancellation);
			}

		}
		
		/// <summary>
		/// Returns true, if a certain items number is exceeded.
		/// </summary>
		private bool CountMaxItems(List<SeltavanIoItem> items, int maxItems) {
			// The counter starts at zero and is shared by reference through the whole recursive
			// walk.
			int countedItems = 0;
			return CountMaxItems(items, maxItems, ref countedItems);
		}

		/// <summary>
		/// Counts each top-level file, and each folder plus the files it holds directly, descending
		/// into subfolders; it stops as soon as the total exceeds the limit. A folder with 15 files
		/// and one subfolder with 5 files gives 1+15, then 1+5, so 22 &gt; 20 returns true.
		/// </summary>
		private bool CountMaxItems(List<SeltavanIoItem> items, int maxItems, ref int countedItems) {
			// A walk that already passed the limit returns immediately without counting more.
			if (countedItems > maxItems) {
				return countedItems > maxItems;
			}
			foreach(var item in items) {
				if (item is SeltavanFile) {
					countedItems++;
				}
				else if (item is SeltavanFolder itemFolder) {
					countedItems++;
					if (itemFolder.Files != null && itemFolder.Files.Count > 0) {
						countedItems += itemFolder.Files.Count;
					}
					if (itemFolder.SubFolders != null && itemFolder.SubFolders.Count > 0) {
						// The return value is not needed, because the shared counter carries the
						// total and the check below reads it.
						CountMaxItems(itemFolder.SubFolders, maxItems, ref countedItems);
					}
				}
				if (countedItems > maxItems) {
					return countedItems > maxItems;
				}
			}
			return countedItems > maxItems;
		}

		/// <summary>
		/// Applies the folder rule to subfolders, checking the limit before descending so a deep
		/// tree is not walked further than needed.
		/// </summary>
		private bool CountMaxItems(List<SeltavanFolder> items, int maxItems, ref int countedItems) {
			if (countedItems > maxItems) {
				return countedItems > maxItems;
			}
			foreach (var item in items) {
				countedItems++;
				if (item.Files != null && item.Files.Count > 0) {
					countedItems += item.Files.Count;
				}
				if (countedItems > maxItems) {
					return countedItems > maxItems;
				}
				if (item.SubFolders != null && item.SubFolders.Count > 0) {
					CountMaxItems(item.SubFolders, maxItems, ref countedItems);
				}
			}
			return countedItems > maxItems;
		}

		/// <summary>
		/// Copies the dropped items and clears the shared list, so the same drop is not picked up
		/// by a later call.
		/// </summary>
		private async Task DoFileUpload(string jobId, CancellationTokenSource uploadCancellation) {
			if (ConfigurationHelper.DroppedFilesAndFolders == null || !ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}
			ConfigurationHelper.DroppedSource = DroppedItemSource.FilesFromFileDialog;
			var items = new List<SeltavanIoItem>();
			items.AddRange(ConfigurationHelper.DroppedFilesAndFolders);
			ConfigurationHelper.DroppedFilesAndFolders.Clear();
			if (ShouldCollectDropValues()) {
				// The dialog lists every file in a flat list, including files nested in folders.
				var dragFiles = GetNativeFiles(items);
				// Two dropped files may carry the same name (from different folders).
				// The display name of the input columns then appends the source folder as disambiguator.
				var nameCounts = new Dictionary<string, int>(StringComparer.Ordinal);
				foreach (var dragFile in dragFiles) {
					var name = dragFile.FileName ?? Path.GetFileName(dragFile.FilePath ?? string.Empty);
					// Counts each base name so duplicates can be told apart; two files "a.pdf"
					// from folders "x" and "y" are shown as "a.pdf (x)" and "a.pdf (y)".
					nameCounts[name] = nameCounts.TryGetValue(name, out var n) ? n + 1 : 1;
					// The temporary name serves as the stable key of the file in the drop dialog.
					dragFile.TempFileName = Guid.NewGuid().ToString() + ".bin";
				}
				var dropItems = new List<(string File, string DisplayName)>();
				foreach (var dragFile in dragFiles) {
					var baseName = dragFile.FileName ?? Path.GetFileName(dragFile.FilePath ?? string.Empty);
					var displayName = baseName;
					if (nameCounts[baseName] > 1 && !string.IsNullOrWhiteSpace(dragFile.FilePath)) {
						displayName = baseName + " (" + Path.GetDirectoryName(dragFile.FilePath) + ")";
					}
					// The dialog key is the TempFileName, which ProgressTracker keeps and sends as
					// the upload name, so the collected values stay matched to the uploaded part.
					dropItems.Add((dragFile.TempFileName ?? string.Empty, displayName));
				}
				var result = await _dropWindow.CollectAsync(_basicObject.GetKey(), dropItems);
				if (result.Outcome == DropDocumentsWindow.DropCollectOutcome.Superseded || !ReferenceEquals(_cancellation, uploadCancellation)) {
					return;
				}
				if (result.Outcome == DropDocumentsWindow.DropCollectOutcome.Cancel) {
					await CancelUploadAsync(uploadCancellation);
					return;
				}
				_collectedFileValues = result.FileValues;
			}
			// The index runs across all files, including those inside folders, so each tracker
			// gets a distinct slot within the run.
			int number = 0;
			var taskList = new List<Task>();
			// The original top-level items, folders included, are kept for the JSON hand-off; the
			// TempFileName that trackers write back appears in that JSON.
			_uploadedItems = items;
			foreach(var item in items) {
				if(item is SeltavanFile seltavanFile) {
					var itemIdx = number;
					this._currentThreadCount++;
					lock (this._slotLock) {
						if (this._visibleSlots.Count < MaxVisibleProgress) {
							this._visibleSlots.Add(itemIdx);
						} else {
							this._pendingSlots.Enqueue(itemIdx);
						}
					}
					taskList.Add(ProgressTracker(jobId, itemIdx, null, seltavanFile, uploadCancellation));
					number++;
				} else if(item is SeltavanFolder seltavanFolder) {
					var files = new List<SeltavanFile>();
					FindFiles(seltavanFolder, ref files);
					foreach (var file in files) {
						var itemIdx = number;
						this._currentThreadCount++;
						lock (this._slotLock) {
							if (this._visibleSlots.Count < MaxVisibleProgress) {
								this._visibleSlots.Add(itemIdx);
							} else {
								this._pendingSlots.Enqueue(itemIdx);
							}
						}
						taskList.Add(ProgressTracker(jobId, itemIdx, null, file, uploadCancellation));
						number++;
					}
				}
			}
			// Same ending as for browser files: a superseded run stops, a failed run is cancelled
			// with an error box, and a successful run is moved to the completed state.
			await Task.WhenAll(taskList.ToArray());
			if (!ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}
			if (_uploadFailed) {
				await CancelUploadAsync(uploadCancellation);
				if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox) {
					await messageBox.ShowMessageBoxAsync("Der Upload ist fehlgeschlagen. Die Dokumente wurden nicht angelegt.", MessageType.Error, MessageBoxButtons.Ok);
				}
				return;
			}
			_hasCompletedFileUploads = taskList.Count > 0;
			_cancellation = null;
			_completedUploadCancellation = uploadCancellation;
			_isFinished = true;
			await InvokeAsync(StateHasChanged);
		}

		/// <summary>
		/// Returns true only when GetSeltavanClient yields a client before cancellation or timeout.
		/// The waiting message is shown only when the first attempt fails. Cancellation of the
		/// run's token ends the wait with false; any other exception is held, the waiting flag is
		/// cleared and rendered, and the exception is then rethrown with its original stack trace.
		/// </summary>
		private async Task<bool> WaitForHelperAsync(CancellationTokenSource uploadCancellation) {
			var cancellationToken = uploadCancellation.Token;
			var timeoutAt = DateTime.UtcNow + _helperWaitTimeout;
			object? caughtError = null;
			var helperConnected = false;
			try {
				while (true) {
					if (await SeltavanClient.GetSeltavanClient() != null) {
						helperConnected = true;
						break;
					}
					// Checked after the poll, so one last attempt is made even when the deadline
					// has already passed.
					if (cancellationToken.IsCancellationRequested || DateTime.UtcNow >= timeoutAt) {
						break;
					}
					if (!_isWaitingForHelper) {
						_isWaitingForHelper = true;
						await InvokeAsync(StateHasChanged);
					}
					await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
				}
			} catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
			} catch (Exception error) {
				caughtError = error;
			} finally {
				if (_isWaitingForHelper) {
					_isWaitingForHelper = false;
					await InvokeAsync(StateHasChanged);
				}
			}
			if (caughtError != null) {
				ExceptionDispatchInfo.Capture((Exception)caughtError).Throw();
			}
			return helperConnected;
		}

		/// <summary>
		/// The attribute tells the compiler that _basicObject and _dropWindow are non-null whenever
		/// this returns true.
		/// </summary>
		[MemberNotNullWhen(true, nameof(_basicObject), nameof(_dropWindow))]
		private bool ShouldCollectDropValues() {
			if (_source == "ProfileCard" || _basicObject == null || _dropWindow == null) {
				return false;
			}
			// The parameter defaults to "TRUE", and any value whose trimmed text starts with T in
			// either case enables the dialog: " true " does, while "FALSE" or "Yes" do not.
			return DatabaseParameter.GetParameterValue(StateProvider, "IXVONIXClient", "Application", "ShowDragDropDialog", "TRUE").Trim().StartsWith("T", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Flattens the dropped items in order, putting the contents of each folder in place of
		/// that folder.
		/// </summary>
		private List<SeltavanFile> GetNativeFiles(List<SeltavanIoItem> items) {
			var files = new List<SeltavanFile>();
			foreach (var item in items) {
				if (item is SeltavanFile file) {
					files.Add(file);
				} else if (item is SeltavanFolder folder) {
					FindFiles(folder, ref files);
				}
			}
			return files;
		}
		/// <summary>
		/// Depth-first: a folder's own files come before those of its subfolders, which are visited
		/// in list order.
		/// </summary>
		private void FindFiles(SeltavanFolder seltavanFolder, ref List<SeltavanFile> files) {
			if(seltavanFolder.Files != null && seltavanFolder.Files.Count > 0) {
				foreach(var seltavanFile in seltavanFolder.Files) {
					files.Add(seltavanFile);
				}
			}
			if(seltavanFolder.SubFolders != null && seltavanFolder.SubFolders.Count > 0) {
				foreach(var subFolder in seltavanFolder.SubFolders) {
					FindFiles(subFolder, ref files);
				}
			}
		}

		/// <summary>
		/// Runs after every render but performs the hand-off only once: the triggering flags are
		/// cleared before the awaited call, so a render during that call does not repeat it.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender) {
			var completedUploadCancellation = _completedUploadCancellation;
			if (!_isFinished || completedUploadCancellation == null) {
				await base.OnAfterRenderAsync(firstRender);
				return;
			}
			if (_profileCardModel != null
				|| _hasCompletedFileUploads) {
				var profileCardModel = _profileCardModel;
				_profileCardModel = null;
				_hasCompletedFileUploads = false;
				if (_basicObject != null && !string.IsNullOrEmpty(_source)) {
					string? uploadedItemsJson = null;
					if (_uploadedItems != null && _uploadedItems.Count > 0) {
						// Native items are sent as indented camel-case JSON; browser-file runs set
						// no _uploadedItems, so their JSON stays null.
						var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
						uploadedItemsJson = JsonSerializer.Serialize(_uploadedItems, jsonOptions);
						_uploadedItems = null;
					}
					var valuesJson = _collectedFileValues == null
						? null
						: JsonSerializer.Serialize(_collectedFileValues);
					// Without a profile card model, a fresh GUID is used as the callback id.
					await ProfileCardModel.ExecuteFileDropAsync(
						profileCardModel?.CallBackId ?? Guid.NewGuid().ToString(),
						_jobId,
						_basicObject,
						_source,
						uploadedItemsJson,
						valuesJson);
				}
				// A new run or an accept that replaced the completed source during the hand-off
				// owns the window now, so it is not closed here.
				if (!ReferenceEquals(_completedUploadCancellation, completedUploadCancellation)) {
					return;
				}
				// Closes the window through the same reset path as the Ok button.
				await OnAcceptClickHandler(new MouseEventArgs());
			}
			await base.OnAfterRenderAsync(firstRender);
		}
		
		/// <summary>
		/// The job id and token go into the query string, URL-encoded. The file part is named
		/// "file" and uses fileName, which is the TempFileName for native files. Any exception,
		/// including cancellation, is swallowed here; it and an error status return false.
		/// </summary>
		private async Task<bool> UploadTask(string jobId, Stream stream, string fileName, CancellationToken token) {
			// The query is built by concatenation after encoding; a job id "a b" becomes "a+b".
			var baseAddress = StateProvider.GetHttpClient().BaseAddress?.ToString() + "Document/DragDropDocument/";
			baseAddress += "?jobId=" + HttpUtility.UrlEncode(jobId);
			baseAddress += "&token=" + HttpUtility.UrlEncode(StateProvider.GetTokenId());
			// The content wraps the stream that ProgressTracker owns and disposes, so the file is
			// only released when the tracker ends.
			var content = new MultipartFormDataContent {
				{ new StreamContent(stream), "file", fileName }
			};
			try {
				using var response = await StateProvider.GetHttpClient().PostAsync(baseAddress, content, token);
				return response.IsSuccessStatusCode;
			} catch {
				return false;
			}
		}
		// Gets file progress
		private async Task ProgressTracker(string jobId, int itemIdx, IBrowserFile? file, SeltavanFile? seltavanFile, CancellationTokenSource uploadCancellation) {
			var token = uploadCancellation.Token;
			Stream? stream = null;
			try {
				var step = 0;
				var uploadInfo = new UploadProgressInfo();
				string? fileName;
				string? tempFileName;
				if (file != null) {
					// Browser files may be up to 2,097,152,000 bytes; a larger file throws here
					// and is only logged below.
					stream = file.OpenReadStream(2097152000, CancellationToken.None);
					fileName = file.Name;
					tempFileName = file.Name;
				} else if (seltavanFile != null && !string.IsNullOrEmpty(seltavanFile.FilePath)) {
					var fileInfo = new FileInfo(seltavanFile.FilePath);
					fileName = fileInfo.Name;
					// Keeps the TempFileName assigned in DoFileUpload, or creates one, and writes
					// it back so the hand-off JSON names the part that was sent.
					tempFileName = string.IsNullOrWhiteSpace(seltavanFile.TempFileName) ? Guid.NewGuid().ToString() + ".bin" : seltavanFile.TempFileName;
					seltavanFile.TempFileName = tempFileName;
					// The sharing flags let other processes keep writing to or deleting the file
					// while it is read.
					stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
				} else {
					// An item without a path returns without a progress entry and without marking
					// the run as failed.
					return;
				}
				var task = Task.Run(async () => {
					return await UploadTask(jobId, stream, tempFileName, token);
				}, token);
				// The loop stops on cancellation or as soon as a newer run has replaced this one.
				while(!token.IsCancellationRequested && ReferenceEquals(_cancellation, uploadCancellation)) {
					step++;
					uploadInfo = new UploadProgressInfo() {
						Progress = step,
						FileName = fileName
					};
					// Example: at position 5 MB of a 20 MB file the computed value is 25.
					step = (int)Math.Round(100.0 * stream.Position / stream.Length);

					// The old entry is removed before the new one is added, so the dictionary
					// always holds the latest values.
					if (_progress.ContainsKey(itemIdx)) {
						_progress.TryRemove(itemIdx, out _);
						_progress.TryAdd(itemIdx, uploadInfo);
					} else {
						_progress.TryAdd(itemIdx, uploadInfo);
					}
					// A cancelled token makes the delay throw, and the catch below ends the
					// tracker.
					await Task.Delay(100, token);
					if (!ReferenceEquals(_cancellation, uploadCancellation)) {
						return;
					}
					await InvokeAsync(StateHasChanged);
					if (task.IsCompleted) {
						// A failed upload marks the run as failed and keeps its bar where it stopped.
						var uploaded = await task;
						// The OR keeps a failure once recorded; the field is volatile because
						// several trackers write it concurrently.
						_uploadFailed |= !uploaded;
						uploadInfo = new UploadProgressInfo() {
							Progress = uploaded ? 100 : uploadInfo.Progress,
							FileName = fileName
						};
						if (_progress.ContainsKey(itemIdx)) {
							_progress.TryRemove(itemIdx, out _);
							_progress.TryAdd(itemIdx, uploadInfo);
						} else {
							_progress.TryAdd(itemIdx, uploadInfo);
						}
						bool swapped = false;
						// Only when indexes are waiting does this bar give up its place; otherwise
						// it stays visible at its final value.
						lock (this._slotLock) {
							if (this._pendingSlots.Count > 0) {
								this._visibleSlots.Remove(itemIdx);
								this._visibleSlots.Add(this._pendingSlots.Dequeue());
								swapped = true;
							}
						}
						if (swapped) {
							await InvokeAsync(StateHasChanged);
						}
						break;
					}
				}
			} catch(System.Exception e) {
				// Errors are only logged, so the tracker task itself always completes normally.
				Log4NetLogger.Debug(typeof(UploadWindow), "ProgressTracker failed", e);
			} finally {
				// The stream is the only resource the multipart content holds, so releasing it
				// here frees the upload's file handle once the tracker is done reading Position.
				stream?.Dispose();
			}
		}

		/// <summary>
		/// Closes the window and clears the finished run's state; _cancellation is left untouched,
		/// so an active run is not cancelled by this.
		/// </summary>
		private async Task OnAcceptClickHandler(MouseEventArgs e) {
			IsVisible = false;
			this._currentThreadCount = 0;
			this._visibleSlots.Clear();
			this._pendingSlots.Clear();
			_profileCardModel = null;
			_collectedFileValues = null;
			_hasCompletedFileUploads = false;
			_completedUploadCancellation?.Dispose();
			_completedUploadCancellation = null;
			_isFinished = false;
			await InvokeAsync(StateHasChanged);
		}
		/// <summary>
		/// Cancels whichever run is current and does nothing when none is active.
		/// </summary>
		private async Task OnCancelClickHandler(MouseEventArgs e) {
			await CancelUploadAsync(_cancellation);
		}

		/// <summary>
		/// Acts only for the current run: it cancels the token first so the trackers stop, then
		/// resets the slots and the collected state. A run installed during the cancel keeps its
		/// own state.
		/// </summary>
		private async Task CancelUploadAsync(CancellationTokenSource? uploadCancellation) {
			if (uploadCancellation == null || !ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}
			await uploadCancellation.CancelAsync();
			if (!ReferenceEquals(_cancellation, uploadCancellation)) {
				return;
			}
			this._currentThreadCount = 0;
			this._visibleSlots.Clear();
			this._pendingSlots.Clear();
			_profileCardModel = null;
			_uploadedItems = null;
			_collectedFileValues = null;
			_hasCompletedFileUploads = false;
			_completedUploadCancellation = null;
			_isFinished = false;
			_cancellation = null;
			// Disposed only after _cancellation no longer refers to it, so later reference checks
			// see null instead of a disposed source.
			uploadCancellation.Dispose();
			IsVisible = false;
			await InvokeAsync(StateHasChanged);
		}
		/// <summary>
		/// Disposes the active and the completed source, and skips the second call when both fields
		/// refer to the same instance.
		/// </summary>
		public async ValueTask DisposeAsync() {
			_cancellation?.Dispose();
			if (!ReferenceEquals(_completedUploadCancellation, _cancellation)) {
				_completedUploadCancellation?.Dispose();
			}
			await Task.CompletedTask;
		}
	}
}
