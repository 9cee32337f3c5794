/*
 * Mirrors the instrument's dialog boxes on the client, turns instrument status and state events
 * into alerts and measurement states, and sends measurement commands. Dialog handling reads the
 * DialogInformation and DialogButtons nodes and shows a one- or two-button dialog on the main
 * thread. The chosen button goes back through the DialogButton action, and one-button dialogs have
 * their text polled every second by a shared timer. _formerDialogInfoTitle and _dialogUpdateTimer
 * are shared by the handlers, callbacks and timer. Commands are queued as Request objects; each
 * caller waits on the request's semaphore and then checks the Exception stored on it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;

namespace DORRIBEX.Shared.Core.Services.WebXi {
	public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient {
		/// <summary>
		/// Reacts to a change of the active dialog buttons, which value holds as a string. Does
		/// nothing unless ConnectionQuality is Stable. The dialog text is read from
		/// DialogInformation, and a failed read silently ends the handling.
		/// </summary>
		private async void HandleDialogboxInfo(object value) {
			if (ConnectionQuality != ConnectionQuality.Stable) return;
			var activeButtonsInit = GeneralHelper.GetActiveButtonsFromString((string)value);
			IWebXiClientNode dialoginformation = null;
			try {
				var result = await _webXiClient.GetNodeAsync("/WebXi/Applications/SLM/UI/DialogInformation", WebXiRefreshMode.Full).ConfigureAwait(false);
				dialoginformation = result;
			} catch (Exception) {
				return;
			}
			if (dialoginformation == null) return;
			// The first line is the title and the rest is the message, because the count of 2
			// keeps later newlines in the message. For example, "Low battery\nCharge now\nsoon"
			// gives title "Low battery" and message "Charge now\nsoon". Text without a newline
			// yields one element, so the title and message are both that text.
			var dialogInfo = (dialoginformation.Value?.ToString() ?? string.Empty).Split('\n', 2);
			var title = dialogInfo.FirstOrDefault();
			var message = dialogInfo.LastOrDefault();
			// A notification carrying the title of the dialog already shown is treated as that
			// dialog and is skipped. The stored title is cleared, so a later event with the same
			// title is shown again.
			if (!string.IsNullOrWhiteSpace(_formerDialogInfoTitle) && title == _formerDialogInfoTitle) {
				// same dialog
				_formerDialogInfoTitle = null;
				return;
			}
			// Nothing is shown when no buttons are active and the dialog text is blank.
			if (dialoginformation == null || (activeButtonsInit.Count == 0 && string.IsNullOrWhiteSpace(dialoginformation.Value?.ToString()))) return;
			// An open dialog and its update timer are dropped before the new title is recorded, so
			// the new dialog replaces the old one.
			_dialogMessageService.HideDialog();
			_dialogUpdateTimer?.Dispose();
			_dialogUpdateTimer = null;
			_formerDialogInfoTitle = title;
			// The buttons actually shown are read from DialogButtons after this pause, not taken
			// from value.
			await Task.Delay(500);
			var buttons = await _webXiClient.GetNodeAsync("/WebXi/Applications/SLM/UI/DialogButtons", WebXiRefreshMode.Full).ConfigureAwait(false);
			var dialogsButtons = GeneralHelper.GetActiveButtonsFromString(buttons.Value?.ToString());
			// waitOk is released by the dialog's answer callback or by an early exit, so this
			// lambda completes only once the dialog is closed.
			InvokeOnMainThread(async () => {
				var waitOk = new SemaphoreSlim(0);
				try {
					// Any count other than one takes the two-button branch, which reads indexes 0
					// and 1. With fewer buttons, the exception there reaches the catch below,
					// which clears the stored title.
					if (dialogsButtons.Count() == 1) {
						if (string.IsNullOrWhiteSpace(dialoginformation.Value?.ToString())) {
							// timing issue sometime where the buttonsbut no yet the information (title - message are empty
							await Task.Delay(2000);
						}
						// update title and message
						dialoginformation = await _webXiClient
								.GetNodeAsync("/WebXi/Applications/SLM/UI/DialogInformation", WebXiRefreshMode.Full);
						// Title and message are read again after any wait, and the earlier text is
						// kept if the node has no value.
						if (dialoginformation?.Value != null) {
							dialogInfo = dialoginformation.Value.ToString().Split('\n', 2);
							title = dialogInfo.FirstOrDefault();
							message = dialogInfo.LastOrDefault();
						}
						// A lone None button with a blank title means there is no dialog to show,
						// so all dialog state is cleared.
						if (dialogsButtons[0] == SLMButtonTypes.None && string.IsNullOrWhiteSpace(title)) {
							_dialogMessageService.HideDialog();
							_dialogUpdateTimer?.Dispose();
							_dialogUpdateTimer = null;
							_formerDialogInfoTitle = null;
							waitOk.Release();
							return;
						}
						_dialogMessageService.HideDialog();
						// A None button is labelled OK, but the value sent back is still
						// (int)dialogsButtons[0], the None value.
						_dialogMessageService.ShowDialog(title, message,
								dialogsButtons[0] == SLMButtonTypes.None ? SLMButtonTypes.OK.ToString() : dialogsButtons[0].ToString(), "", async (result) => {
									try {
										await _webXiClient
												.ExecuteActionAsync(RootNodePath, "DialogButton", ((int)dialogsButtons[0]).ToString())
												.ConfigureAwait(false);
									} catch { }
									_dialogUpdateTimer?.Dispose();
									_dialogUpdateTimer = null;
									_formerDialogInfoTitle = null;
									waitOk.Release();
								});
						// Only one-button dialogs get the periodic title and message update.
						StartDialogUpdateTimer();
					} else {
						if (string.IsNullOrWhiteSpace(title)) {
							_formerDialogInfoTitle = null;
							waitOk.Release();
							return;
						}
						_dialogMessageService.HideDialog();
						_dialogMessageService.ShowDialog(title, message,
								dialogsButtons[0].ToString(), dialogsButtons[1].ToString(), async (result) => {
									// A true result selects the first button and false selects the
									// second. The button's enum value is sent as the DialogButton
									// argument.
									var selectedbuttonValue = (int)(result ? dialogsButtons[0] : dialogsButtons[1]);
									try {
										await _webXiClient
												.ExecuteActionAsync(RootNodePath, "DialogButton", selectedbuttonValue.ToString())
												.ConfigureAwait(false);
									} catch { }
									_formerDialogInfoTitle = null;
									waitOk.Release();
								});
					}
					await waitOk.WaitAsync().ConfigureAwait(false);
				} catch (Exception) {
					_formerDialogInfoTitle = null;
					waitOk.Release();
				}
			});
		}

		/// <summary>
		/// Starts a timer to update title and messages of the dialog box on device (FW18) compared to epad. This one is only usefull with epad
		/// </summary>
		private void StartDialogUpdateTimer() {
			// Polls DialogInformation with a due time of 0 and a period of 1000 ms. The captured
			// isProcessingUpdate flag skips ticks while a previous read is still awaiting, so
			// reads do not overlap.
			if (_webXiClient == null || !Connected) return;
			var isProcessingUpdate = false;
			_dialogUpdateTimer?.Dispose();
			_dialogUpdateTimer = new Timer(async (state) => {
				if (isProcessingUpdate || !Connected) return;
				// Dialog handlers set the field to null when the dialog closes, and a tick that
				// sees this does nothing.
				if (_dialogUpdateTimer == null) return;
				isProcessingUpdate = true;
				try {
					var dialoginformation = await _webXiClient
							.GetNodeAsync("/WebXi/Applications/SLM/UI/DialogInformation", WebXiRefreshMode.Full)
							.ConfigureAwait(false);
					if (dialoginformation?.Value != null) {
						var dialogInfo = dialoginformation.Value.ToString().Split('\n', 2);
						var title = dialogInfo.FirstOrDefault();
						var message = dialogInfo.LastOrDefault();
						InvokeOnMainThread(() => {
							// The dialog is updated only when the text differs, so unchanged polls
							// leave the UI alone.
							if (title != _dialogMessageService.Title || message != _dialogMessageService.Message)
								_dialogMessageService.SetTitleAndMessage(title, message);
						});
					}
				} catch (Exception ex) {
					// Any failed read stops polling for good by disposing the timer, until the
					// next dialog restarts it.
					_log.LogWarning("====> ResolveDialogUpdate failed " + ex.Message + " - " + ex.StackTrace);
					_dialogUpdateTimer?.Dispose();
					_dialogUpdateTimer = null;
				}
				isProcessingUpdate = false;
			}, null, 0, 1000);
		}
		
		/// <summary>
		/// Shows whatever dialog the instrument currently has, with neither the Stable connection
		/// check nor the same-title check. The update timer is stopped first. Errors before the UI
		/// step are swallowed.
		/// </summary>
		public async Task ShowCurrentDORRIBEXDialogInformationAndButtonsAsync() {
			try {
				_dialogUpdateTimer?.Dispose();
				_dialogUpdateTimer = null;
				var dialoginformation = await _webXiClient
						.GetNodeAsync("/WebXi/Applications/SLM/UI/DialogInformation", WebXiRefreshMode.Full)
						.ConfigureAwait(false);
				if (dialoginformation?.Value != null) {
					var buttons = await _webXiClient
							.GetNodeAsync("/WebXi/Applications/SLM/UI/DialogButtons", WebXiRefreshMode.Full)
							.ConfigureAwait(false);
					var dialogsButtons = GeneralHelper.GetActiveButtonsFromString(buttons.Value?.ToString());
					var dialogInfo = dialoginformation.Value.ToString().Split('\n', 2);
					var title = dialogInfo.FirstOrDefault();
					var message = dialogInfo.LastOrDefault();
					// A blank title means there is no dialog, so nothing is shown.
					if (string.IsNullOrWhiteSpace(title)) return;
					InvokeOnMainThread(async () => {
						var waitOk = new SemaphoreSlim(0);
						try {
							if (dialogsButtons.Count() == 1) {
								_dialogMessageService.HideDialog();
								_dialogMessageService.ShowDialog(title, message,
										dialogsButtons[0] == SLMButtonTypes.None ? SLMButtonTypes.OK.ToString() : dialogsButtons[0].ToString(), "", async (result) => {
											await _webXiClient
													.ExecuteActionAsync(RootNodePath, "DialogButton", ((int)dialogsButtons[0]).ToString())
													.ConfigureAwait(false);
											_dialogUpdateTimer?.Dispose();
											_dialogUpdateTimer = null;
											waitOk.Release();
										});
								StartDialogUpdateTimer();
							} else {
								_dialogMessageService.HideDialog();
								_dialogMessageService.ShowDialog(title, message,
										dialogsButtons[0].ToString(), dialogsButtons[1].ToString(), async (result) => {
											var selectedbuttonValue = (int)(result ? dialogsButtons[0] : dialogsButtons[1]);
											await _webXiClient
													.ExecuteActionAsync(RootNodePath, "DialogButton", selectedbuttonValue.ToString())
													.ConfigureAwait(false);
											waitOk.Release();
										});
							}
						} catch (Exception) {
							waitOk.Release();
						}
					});
				}
			} catch { }
		}

		/// <summary>
		/// Marks the device as rebooting and stores the current setup mode under OldSetupMode
		/// before the new mode is applied. If the change did not come from configuration, the user
		/// is told, using the nickname or else the host name, and then the client disconnects. The
		/// flag is reset at the end, so it covers only one change.
		/// </summary>
		private void HandleSetupModeChange(object changedValue) {
			IsRebooting = true;
			_settings.AddOrUpdateValue(OldSetupMode, DORRIBEXDeviceInformation.SetupMode);
			var newSetupMode = (SetupMode)Convert.ToInt32(changedValue);
			if (!SetupModeChangedFromConfig) {
				var alias = string.IsNullOrEmpty(DORRIBEXDeviceInformation.NickName) ? DORRIBEXDeviceInformation.HostName : DORRIBEXDeviceInformation.NickName;
				var message = string.Format(_textProvider.GetText("", "", "ChangingSetupMode"), alias,
						_textProvider.GetText("", "", newSetupMode.ToString()));
				Task.Run(async () => {
					await WaitForUserResponseAlertAsync(message, 5).ConfigureAwait(false);
					if (_webXiClient != null) await _webXiClient.DisconnectAsync().ConfigureAwait(false);
				});
			}
			SetupModeChangedFromConfig = false;
		}

		private void UpdateNickName(string newNickName) {
			// to update directly View with new name
			DORRIBEXDeviceInformation.NickName = newNickName;
		}

		private async Task UpdateConfigurationLanguage() {
			// Waits seven seconds so the device can apply the language before the configuration is
			// re-read. Groups are replaced in place so holders of DORRIBEXConfiguration see the new
			// text.
			await Task.Delay(7000);
			var newDORRIBEXConfiguration = await ReadConfigurationAsync().ConfigureAwait(false);
			DORRIBEXConfiguration.Groups.Clear();
			DORRIBEXConfiguration.Groups.AddRange(newDORRIBEXConfiguration.Groups);
			await DoExitConfigurationCommandAsync();
		}


		#region Feedback from local client -- such as power alerts, etc

		/// <summary>
		/// The meaning of e.Value1 depends on the status type. It holds remaining seconds for power
		/// events, remaining MB for disk events, and a status code for SLM events.
		/// </summary>
		private void Events_StatusEvent(object sender, StatusEventArgs e) {
			if (e.StatusType == WebXiStatusType.StatusEventPower) {
				// battery alert
				ShowPowerWarning(e.Value1);
			} else if (e.StatusType == WebXiStatusType.StatusEventDisk) {
				// Disk Alert
				Task.Run(async () => await ShowMemoryWarningAsync(e.Value1));
			} else if (e.StatusType == WebXiStatusType.StatusEventSLM) {
				var slmStatus = GeneralHelper.ToSlmStatusType(e.Value1);
				switch (slmStatus) {
				case WebXiSLMStatusType.SLMCreateProject:
					OnProjectChanged?.Invoke(this, e);
					break;
				case WebXiSLMStatusType.SLMOpenProject:
					OnProjectChanged?.Invoke(this, e);
					break;
				case WebXiSLMStatusType.Start:
				case WebXiSLMStatusType.Continue:
				case WebXiSLMStatusType.User2:
					OnDORRIBEXDialogKeyEvent?.Invoke(this, e);
					break;
				case WebXiSLMStatusType.SLMTriggeredAudioRecordingStart:
					// The triggered audio state is tracked only in the App environment of the Halo
					// application with device type "2255".
					if (_appDetails.BkEnvironment == BkEnvironment.App && _appDetails.BkApplication == BkApplication.Halo &&
							DORRIBEXDeviceInformation?.Type == "2255")
						TriggeredAudioState = TriggeredAudioState.Started;
					break;
				case WebXiSLMStatusType.SLMTriggeredAudioRecordingStopped:
					if (_appDetails.BkEnvironment == BkEnvironment.App && _appDetails.BkApplication == BkApplication.Halo &&
							DORRIBEXDeviceInformation?.Type == "2255")
						TriggeredAudioState = TriggeredAudioState.Stopped;
					break;
				default:
					break;
				}
			}
		}

		/// <summary>
		/// Only one power alert is shown at a time; PowerWarningAction clears the handle when the
		/// alert is dismissed. The time uses the "g" format, so 5400 seconds reads as "1:30:00".
		/// </summary>
		private void ShowPowerWarning(int remainingSeconds) {
			if (_powerAlertDisposable != null) return;
			var time = new TimeSpan(0, 0, remainingSeconds);
			var powerAlert = new AlertConfig() {
				Title = _textProvider.GetText("", "", "BatteryAlertTitle"),
				Message = _textProvider.GetText("", "", "BatteryAlertMessage") + " " + time.ToString("g") + ".",
				OnAction = PowerWarningAction
			};
			_powerAlertDisposable = _userDialogs?.Alert(powerAlert);
		}

		private async Task ShowMemoryWarningAsync(int remainingMB) {
			if (_memoryAlertDisposable != null) return;
			await UpdateDiskInformationAsync().ConfigureAwait(false);

			// No space left shows "100%", and an unknown total shows "?". Otherwise the used share
			// is shown; for example, 2000 remaining of a DataTotal of 8000 gives 100 - 25 = "75%".
			var remainingDiskPercent = remainingMB <= 0 ? "100%" : "?";
			if (DORRIBEXDeviceInformation?.Disks?.DataTotal > 0 && remainingMB > 0)
				remainingDiskPercent = $"{100 - (int)((float)remainingMB / (float)DORRIBEXDeviceInformation.Disks.DataTotal * 100f)}%";

			var memoryAlert = new AlertConfig() {
				Title = _textProvider.GetText("", "", "MemoryAlertTitle"),
				Message = string.Format(_textProvider.GetText("", "", "MemoryAlertMessage"), remainingDiskPercent),
				OnAction = () => {
					// Clearing the handle on dismissal lets the next disk event show a new alert.
					_memoryAlertDisposable?.Dispose();
					_memoryAlertDisposable = null;
				}
			};
			_memoryAlertDisposable = _userDialogs?.Alert(memoryAlert);

		}

		private void PowerWarningAction() {
			_powerAlertDisposable?.Dispose();
			_powerAlertDisposable = null;
		}

		private void Events_StateEvent(object sender, ApplicationStateChangedEventArgs e) {
			// Enum.Parse throws for a state name WebXiState does not define.
			var state = (WebXiState)Enum.Parse(typeof(WebXiState), e.State);
			CurrentWebXiState = state;
			switch (state) {
			case WebXiState.Activated:
				State = MeasurementState.Reset;
				// Reset doesn't behave like other others, so Activated is the state that will drive the system back to Initial.
				if (_wasdeactivated && !_requestInProgress) {
					_wasdeactivated = false;
					Task.Run(SubscribeToSequenceStreamAsync);
				}
				if (_audioStreamService?.IsAudioStreaming ?? false) _audioStreamService?.StopAudioStream();
				break;
			case WebXiState.Running:
			case WebXiState.WaitingForTrigger:
				// Leaving a result state passes through Reset first, so listeners see a reset
				// before Running.
				if (State == MeasurementState.ResultLoaded || State == MeasurementState.ResultMeasured)
					State = MeasurementState.Reset;
				State = MeasurementState.Running;
				break;
			case WebXiState.Paused:
				State = MeasurementState.Paused;
				break;
			case WebXiState.ResultMeasured:
				// The project is saved and the measurement stopped before the state change is
				// published.
				_projectService.CurrentProject?.Save();
				_projectService.CurrentProject?.CurrentMeasurement?.Stop();
				State = MeasurementState.ResultMeasured;
				if (_audioStreamService?.IsAudioStreaming ?? false) _audioStreamService?.StopAudioStream();
				break;
			case WebXiState.ResultLoaded:
				State = MeasurementState.Reset;
				// Reset is published before ResultLoaded, so each loaded result starts from a
				// reset state.
				State = MeasurementState.ResultLoaded;
				if (_audioStreamService?.IsAudioStreaming ?? false) _audioStreamService?.StopAudioStream();
				break;
			case WebXiState.Deactivated:
				_wasdeactivated = true;
				break;
			case WebXiState.RampingDown:
				break;
			case WebXiState.Stopping:
				break;
			default:
				break;
			}
		}

		#endregion



		#region Commands Invoking from ViewModels

		/// <summary>
		/// Fire-and-forget. It throws synchronously only when there is no client, and later errors
		/// are logged by PauseMeasurementAsync.
		/// </summary>
		public void PauseMeasurement() {
			if (_webXiClient == null) throw new InvalidOperationException("Client not connected");
			Task.Run(async () => { await PauseMeasurementAsync().ConfigureAwait(false); });
		}

		/// <summary>
		/// Queues the StartPause action and waits until the request's semaphore is released. An
		/// optional progress dialog is shown meanwhile. A stored exception is rethrown only to be
		/// logged, so callers never see it.
		/// </summary>
		public async Task PauseMeasurementAsync(bool showDialog = true) {
			try {
				var request = new Request {
					Type = Request.RequestType.Action,
					NodePath = RootNodePath,
					Argument = "StartPause",
					Semaphore = new SemaphoreSlim(0)
				};
				_requestQueue.Add(request);
				IProgressDialog progress = showDialog ? ShowProgress(false) : null;
				await request.Semaphore.WaitAsync().ConfigureAwait(false);
				progress?.Hide();
				if (request.Exception != null) throw request.Exception;
			} catch (Exception e) {
				_log.LogError("webXiService: Pause Measurement failed with ex: {0}", e.ToString());
			}
		}

		/// <summary>
		/// Waits for the create action but, unlike the measurement commands, does not check
		/// request.Exception.
		/// </summary>
		public async Task CreateLogsAsync() {
			try {
				var request = new Request {
					Type = Request.RequestType.Action,
					NodePath = "/webxi/device/issues/reports",
					Argument = "create",
					Semaphore = new SemaphoreSlim(0)
				};
				_requestQueue.Add(request);
				await request.Semaphore.WaitAsync().ConfigureAwait(false);
			} catch (Exception e) {
				_log.LogError("webXiService: CreateLogs failed with ex: {0}", e.ToString());
			}
		}

		/// <summary>
		/// Deletes each child of the report logs node one at a time. The first failure stops the
		/// loop and is logged, so later logs stay in place.
		/// </summary>
		public async Task RemoveLogsAsync() {
			try {
				var node = await _webXiClient.GetNodeAsync(ReportLogsPath).ConfigureAwait(false);
				if (node == null) return;
				foreach (var child in node.Children) {
					var nameOnDORRIBEX = Path.Combine(ReportLogsPath, child.Name);
					await _webXiClient.ExecuteActionAsync(HandlePathForDeviceType(nameOnDORRIBEX), DeleteCommandToDORRIBEX).ConfigureAwait(false);

				}
			} catch (Exception e) {
				_log.LogError("webXiService: Failed to delete: {0}", e.ToString());
			}
		}

		public void StopMeasurement() {
			if (_webXiClient == null) throw new InvalidOperationException("Client not connected");
			Task.Run(async () => { await StopMeasurementAsync().ConfigureAwait(false); });
		}

		public async Task StopMeasurementAsync(bool showDialog = true) {
			// Stopping is skipped when this client is not master and the connection is temporarily
			// lost.
			if (!IsMaster && ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) return;
			try {
				var request = new Request {
					Type = Request.RequestType.Action,
					NodePath = RootNodePath,
					Argument = "Stop",
					Semaphore = new SemaphoreSlim(0)
				};
				_requestQueue.Add(request);
				IProgressDialog progress = showDialog ? ShowProgress(false) : null;
				await request.Semaphore.WaitAsync().ConfigureAwait(false);
				progress?.Hide();
				if (request.Exception != null) throw request.Exception;
			} catch (Exception e) {
				_log.LogError("webXiService: Stop Measurement failed with ex: {0}", e.ToString());
			}
		}

		public async Task StartStopTriggeredAudioRecording(bool start) {
			if (ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) return;
			try {
				if (start) {
					var request = new Request {
						Type = Request.RequestType.Action,
						NodePath = RootNodePath,
						Argument = "AudioRecordingStart",
						Semaphore = new SemaphoreSlim(0)
					};
					_requestQueue.Add(request);
					await request.Semaphore.WaitAsync().ConfigureAwait(false);
					if (request.Exception != null) throw request.Exception;
					// Only the start branch sets the state, and only from Unknown, so a state
					// already set by an SLM event is kept.
					if (TriggeredAudioState == TriggeredAudioState.Unknown) TriggeredAudioState = TriggeredAudioState.Started;
				} else {
					var request = new Request {
						Type = Request.RequestType.Action,
						NodePath = RootNodePath,
						Argument = "AudioRecordingStop",
						Semaphore = new SemaphoreSlim(0)
					};
					_requestQueue.Add(request);
					await request.Semaphore.WaitAsync().ConfigureAwait(false);
					if (request.Exception != null) throw request.Exception;
				}
			} catch (Exception e) {
				_log.LogError("webXiService: AudioRecordingStartStopped failed with ex: {0}", e.ToString());
			}
		}

		/// <summary>
		/// The master and connection check lives here; ResetMeasurementAsync has no such check of
		/// its own.
		/// </summary>
		public void ResetMeasurement() {
			if (!IsMaster && ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) return;
			if (_webXiClient == null) throw new InvalidOperationException("Client not connected");
			Task.Run(async () => { await ResetMeasurementAsync().ConfigureAwait(false); });
		}


		/// <summary>
		/// Sends the same Stop action as StopMeasurementAsync, but reports the outcome: false when
		/// an error was logged and true otherwise.
		/// </summary>
		public async Task<bool> ResetMeasurementAsync(bool showDialog = true) {
			try {
				var request = new Request {
					Type = Request.RequestType.Action,
					NodePath = RootNodePath,
					Argument = "Stop",
					Semaphore = new SemaphoreSlim(0)
				};
				_requestQueue.Add(request);
				IProgressDialog progress = null;
				if (showDialog) progress = ShowProgress(false);
				await request.Semaphore.WaitAsync().ConfigureAwait(false);
				progress?.Hide();
				if (request.Exception != null) throw request.Exception;
			} catch (Exception e) {
				_log.LogError("webXiService: Reset Measurement failed with ex: {0}", e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Finds ui.xml among the settings node's children, deserializes it as a Menu and converts
		/// it with ReadConfigurationFromMenuSpec. The stream is disposed before conversion.
		/// </summary>
		public async Task<DORRIBEXGroupedConfiguration> ReadConfigurationAsync() {
			if (_webXiClient == null) throw new InvalidOperationException("Client not connected");
			var settingsNode = _webXiClient.TopNode.FindNode(SettingsNodePath);
			var uiNode = settingsNode.Children.FirstOrDefault(node => node.Name == "ui.xml");

			Menu menu;
			using(var xmlStream = await _webXiClient.GetFileStreamAsync(uiNode?.Path).ConfigureAwait(false)) { 
				var serializer = new XmlSerializer(typeof(Menu));
				menu = (Menu)serializer.Deserialize(xmlStream);
			}

			return ReadConfigurationFromMenuSpec(menu);
		}

		public async Task<Stream> GetFileStreamAsync(string path) {
			// The token comes from a new source that is never cancelled, so this overload cannot
			// be cancelled.
			return await GetFileStreamAsync(path, new CancellationTokenSource().Token).ConfigureAwait(false);
		}

		/// <summary>
		/// Any failure returns null instead of throwing, so callers must check for null.
		/// </summary>
		public async Task<Stream> GetFileStreamAsync(string path, CancellationToken cancellationToken) {
			try {
				return await _webXiClient.GetFileStreamAsync(path, cancellationToken).ConfigureAwait(false);
			} catch {
				return null;
			}
		}
		
		/// <summary>
		/// Reads device information through the client currently held by this instance.
		/// </summary>
		public async Task<DorribexInstrumentInformation> ReadDeviceInformation() {
			return await ReadDeviceInformation(_webXiClient).ConfigureAwait(false);
		}
		#endregion
	}
}
