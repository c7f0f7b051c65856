/*
 * Connects a network client adapter, which runs a terminal server session, to a view that shows
 * screens and dialogs. StartProgram turns a command line into SessionData, subscribes private
 * handlers to the adapter's events, initializes the view and then loops between collecting login
 * data and running the session. While the session runs, the adapter raises events that these
 * handlers answer: computing a container size, preparing a screen with its images and policy,
 * showing status, running commands after variable substitution, streaming a download into a
 * temporary file and converting it, and loading or supplying binary files. Most handlers first
 * make sure the last screen has its presentation configuration and icon. The loginInformation and
 * download fields carry state from one handler to the next, so those handlers depend on the
 * adapter raising them in session order.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using ELVAZO.NetworkClient.Events;
using ELVAZO.NetworkClient.Resources;
using ELVAZO.NetworkClient.Exceptions ;
using ELVAZO.NetworkClient.Model;
using ELVAZO.NetworkClient.Model.Actions;
using ELVAZO.NetworkClient.Model.Enums;
using ELVAZO.NetworkClient.FileMaker;
using ELVAZO.NetworkClient.ElvazoImport;

namespace ELVAZO.NetworkClient.Controller
{
	/// <summary>
	/// Implements INetworkClientController; Adapter and View must both be assigned before
	/// StartProgram, because every handler uses them without a null check.
	/// </summary>
	public class NetworkClientController : INetworkClientController
	{
		// ***************************************************************************
		// *** IMPLEMENTATION INetworkClientController
		// ***************************************************************************
		#region  "IMPLEMENTATION INetworkClientController"

		private const string C_FILTER_ALL = "Alle Dateien (*.*)|*.*";
		/// <summary>
		/// Six pairs of description and pattern separated by '|', giving 12 parts;
		/// Adapter_FileDownloadCompleted turns a file extension into a 1-based filter index from
		/// this string and back, so adding, removing or reordering pairs changes that mapping.
		/// </summary>
		private const string C_FILTER_FORMATS = "Comma Separated Values, ANSI (*.csv)|*.csv|Extensible Markup Language ISO-8859-1 (*.xml)|*.xml|Textdaten, ANSI mit fixer Länge (*.txt)|*.txt|Textdaten, ANSI mit in Spalteneinteilung (*.prn)|*.prn|Microsoft Access Database (*.accdb)|*.accdb|Microsoft Excel (*.xlsx)|*.xlsx";

		/// <summary>
		/// One logger for the declaring type, shared by all instances.
		/// </summary>
		private static readonly IElvazoClientLog logger = ElvazoClientLogger.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);

		#region  "Events"

		/// <summary>
		/// Raised after RunTerminalServerSession returns without an exception.
		/// </summary>
		public event EventHandler<NetworkClientEventArgs> Closing;

		/// <summary>
		/// Raised by Adapter_LoggedOn after the login profile has been saved.
		/// </summary>
		public event EventHandler<NetworkClientEventArgs> LoggedOn;

		/// <summary>
		/// Raised when CollectLoginData returns false, which ends StartProgram without running a
		/// session.
		/// </summary>
		public event EventHandler<NetworkClientEventArgs> LoginCanceled;

		/// <summary>
		/// Raised right after View.RequestScreen has returned the user's action for the current
		/// screen.
		/// </summary>
		public event EventHandler<NetworkClientEventArgs> BeforeSendingFields;

		/// <summary>
		/// Raised right before View.RequestScreen is called for a prepared screen.
		/// </summary>
		public event EventHandler<NetworkClientEventArgs> BeforePaintingScreen;

		/// <summary>
		/// Each On... method raises its event only when at least one handler is subscribed;
		/// subclasses can override them to react first.
		/// </summary>
		protected virtual void OnClosing (NetworkClientEventArgs e)
		{
			if (Closing != null) {
				Closing (this, e);
			}
		}

		protected virtual void OnLoggedOn (NetworkClientEventArgs e)
		{
			if (LoggedOn != null) {
				LoggedOn (this, e);
			}
		}

		protected virtual void OnLoginCancelled (NetworkClientEventArgs e)
		{
			if (LoginCanceled != null) {
				LoginCanceled (this, e);
			}
		}

		protected virtual void OnBeforeSendingFields (NetworkClientEventArgs e)
		{
			if (BeforeSendingFields != null) {
				BeforeSendingFields (this, e);
			}
		}

		protected virtual void OnBeforePaintingScreen (NetworkClientEventArgs e)
		{
			if (BeforePaintingScreen != null) {
				BeforePaintingScreen (this, e);
			}
		}

		#endregion

		#region  "Properties"

		public INetworkClientAdapter Adapter { get; set; }

		public INetworkClientView View { get; set; }

		#endregion

		#region  "Methods"

		/// <summary>
		/// Runs one complete session and returns only after it has ended, been cancelled or failed;
		/// View.Uninit runs in every case.
		/// </summary>
		public void StartProgram (string commandLine)
		{
			logger.ClientFormat ("Starte neue Session {0}", commandLine);

			// The parsed SessionData is the single object that all later handlers read and change
			// for this session.
			SessionData sessionData = ResourceProvider.ParseCommandLine (commandLine);

			// Event handlers
			Adapter.InvalidCharSetEvent += Adapter_InvalidCharSetEvent;
			Adapter.ContainerSizeRequestedEvent += Adapter_CTSRequestedEvent;
			Adapter.ExtendedIndexRequestedEvent += Adapter_XIXRequestedEvent;
			Adapter.RequestScreenEvent += Adapter_RequestScreenEvent;
			Adapter.ShowStatusEvent += Adapter_ShowStatusEvent;
			Adapter.LoggedOn += Adapter_LoggedOn;
			Adapter.ExecuteCommand += Adapter_ExecuteCommand;
			Adapter.ClearRememberedLogin += Adapter_ClearRememberedLogin;
			Adapter.PolicyReceived += Adapter_PolicyReceived;
			Adapter.ReplaceVars += Adapter_ReplaceVars;
			Adapter.FileDownloadStarted += Adapter_FileDownloadStarted;
			Adapter.FileDownloadRecordReceived += Adapter_FileDownloadRecordReceived;
			Adapter.FileDownloadCompleted += Adapter_FileDownloadCompleted;
			Adapter.CreateShellLink += Adapter_CreateShellLink;
			Adapter.BinaryFileLoaded += Adapter_BinaryFileLoaded;
			Adapter.BinaryFileRequested += Adapter_BinaryFileRequested;
			Adapter.SaveConfig += Adapter_SaveConfig;
			// The view shares the same substitution routine as the adapter, so placeholders
			// resolve identically on both sides.
			View.ReplaceVars += Adapter_ReplaceVars;

			// The view must be initialized before the first CollectLoginData call, because that
			// may ask the view for login data.
			View.Init(sessionData);

			logger.Client ("Die Anzeige wurde erfolgreich initialisiert.");

			try {
				// Repeats only when a LoginFailedException occurs after a manual login; every
				// other path leaves through a break or an exception.
				while (true) {
					// Logindaten sammeln
					if (CollectLoginData(sessionData)) {
						try {
							logger.Debug("Starte Terminalserver Session...");
							Adapter.RunTerminalServerSession (sessionData);
							logger.Debug("Die Terminalserver Session wurde freigegeben...");
							OnClosing (new NetworkClientEventArgs (sessionData));
							break;
						} catch (LoginFailedException ex) {
							logger.DebugException (ex, "Login fehlgeschlagen");
							//Passwort löschen
							sessionData.LoginPassword = "";
							View.DisplayError (sessionData, ex.Message);
							//Login wiederholen
							if (!sessionData.LoginManual) {
								break;
							}
						} catch (RemoteProcessException ex) {
							View.DisplayError (sessionData, ex.Message);
							// RemoteProcessException is shown to the user and then passed on to
							// the caller.
							throw ;
						}
					} else {
						logger.Client ("Der Benutzer hat sich entschlossen, die Anmeldung abzubrechen, die Session wird hiermit beendet.");
						OnLoginCancelled (new NetworkClientEventArgs (sessionData));
						break;
					}
				}
			} catch (Exception) {
				// Rethrows unchanged; the block exists so the finally step always uninitializes
				// the view.
				throw ;
			} finally {
				View.Uninit();
			}
			// Reached only when the loop ended without an exception.
			logger.Client ("Die Session wurde beendet.");
		}

		public void StartProgramParm (string pgmName, ProgramStartType startType, byte lstFkt)
		{
			// Same as the four-argument overload without a fixed index.
			StartProgramParm (pgmName, startType, lstFkt, null);
		}

		public void StartProgramParm (string pgmName, ProgramStartType startType, byte lstFkt, string fixIndex)
		{
			// Concatenates left to right, so the number and the byte are appended as decimal text:
			// pgmName "ABC", startType 1 and lstFkt 12 give "ABC-1120".
			string commandLine = pgmName + "-" + (int)startType + lstFkt + "0";

			if (!string.IsNullOrEmpty(fixIndex))
			{
				// A fixed index is appended after a second dash, passed through PadExactRight with
				// 28.
				commandLine = commandLine + "-" + fixIndex.PadExactRight (28);
			}

			StartProgram(commandLine);
		}

		/// <summary>
		/// Set by CollectLoginData and read by Adapter_LoggedOn; the login event therefore relies
		/// on CollectLoginData having run for this session.
		/// </summary>
		private LoginInformation loginInformation = null;

		/// <summary>
		/// Returns true when the session ends up with a user id, a password and a client
		/// configuration; takes them from a single active session, from the SessionData as given,
		/// or from the login screen, and saves the login information after a manual login.
		/// </summary>
		private bool CollectLoginData (SessionData sessionData)
		{
			var loginOk = false;

			logger.Debug("Die Logindaten wurden angefordert");

			// Reloaded on every attempt, so a retry after a failed login sees the latest saved
			// profiles.
			loginInformation = ResourceProvider.AssembleLoginInformation();

			// Wenn das Anmeldefenster übersprungen werden kann, die Werte in das SessionData übertragen
			if (!sessionData.LoginAlwaysPrompt) {
				if (sessionData.ConfigClient == null) {
					if (loginInformation.ActiveSessions.Count == 1) {
						var activeSession = loginInformation.ActiveSessions [0];

						sessionData.ConfigClient = activeSession.ConfigClient;
						sessionData.LoginUserId = activeSession.LoginUserId;
						sessionData.LoginPassword = activeSession.LoginPassword;
						sessionData.ServerFeatures = activeSession.ServerFeatures;
						// Marks the copied values as a continued logon rather than a first
						// sign-on.
						sessionData.LoginFirstSignon = false;

						logger.Client ("Es wurden 1 aktive Session gefunden, der Anmeldebildschirm wird übersprungen.");
						//Anmeldung erfolgreich
						loginOk = true;
					} else {
						logger.Client ("Es wurden keine aktive Session gefunden.");
					}
				}
			} else {
				logger.Client ("Manuelles Login erwünscht.");
			}
			// Wenn die Anmeldung nicht erfolgreich war, den Anmeldebildschirm anzeigen, etc.
			if (string.IsNullOrEmpty(sessionData.LoginUserId) || string.IsNullOrEmpty(sessionData.LoginPassword)) {
				//Den Login Bildschirm anzeigen
				if (View.RequestLoginData (loginInformation, sessionData) is EnterAction) {
					sessionData.LoginManual = true;
					loginOk = true;
				}
			} else {
				//Anmeldung erfolgreich
				loginOk = true;
			}
			//Sind die Zugangsdaten Gültig?
			if (loginOk && sessionData.ConfigClient != null) {
				// Only manual logins update the last used configuration and write it back.
				if (sessionData.LoginManual) {
					//Die letzte verwendete Konfiguration setzen
					loginInformation.LastUsedConfiguration = sessionData.ConfigClient;
					loginInformation.LastUsedConfiguration.LastUserId = sessionData.LoginUserId;

					//Config Parameter speichern
					ResourceProvider.SaveLoginInformation (loginInformation);
				}
			} else {
				loginOk = false;
			}

			return loginOk;
		}

		/// <summary>
		/// Stores the adapter's character mask for the session; the logged number is the count of
		/// true entries in the mask.
		/// </summary>
		private void Adapter_InvalidCharSetEvent (object sender, InvalidCharSetEventArgs e)
		{
			logger.Debug("InvalidCharSetEvent vom Adapter empfangen...");
			logger.Debug("Die Liste der gültigen Zeichen werden gespeichert...");

			ResourceProvider.SaveInvalidCharSetMask (e.SessionData, e.InvalidCharMask);
			logger.ClientFormat ("Es wurden {0} gültige Zeichen gespeichert.", e.InvalidCharMask.Count(x => x));
		}

		/// <summary>
		/// Answers the adapter's container size request for the last screen, which must exist
		/// because Last throws on an empty list.
		/// </summary>
		private void Adapter_CTSRequestedEvent (object sender, ContainerSizeRequestedEventArgs e)
		{
			logger.Debug("CTSRequestedEvent vom Adapter empfangen...");
			ReadLegacyPresentationConfigIfNeeded (e.SessionData);
			ReadAdditionalScreenStructureInfo (e.SessionData);

			var currentScreen = e.SessionData.Screens.Last();

			//Gibt es bereits eine Anforderung (Anzeige vorhanden)?
			if (currentScreen.MaskPresentationConfig != null && currentScreen.MaskPresentationConfig.ContainerSize > 0) {
				e.ContainerSize = currentScreen.MaskPresentationConfig.ContainerSize;
			} else {
				//Policy anwenden
				CheckAndApplyPolicy (e.SessionData, currentScreen);
				//Falls noch keine Container Größe ermittelt wird, die Bildschirmberechnungslogik starten
				e.ContainerSize = View.BuildScreenAndCalcContainerSize (e.SessionData);
			}
			//Die ermittelte Containergrösse dem ScreenStructure mitteilen
			currentScreen.RequestedContainerSize = e.ContainerSize;
		}

		private void Adapter_XIXRequestedEvent (object sender, ExtendedIndexRequestedEventArgs e)
		{
			logger.Debug("XIXRequestedEvent vom Adapter empfangen...");
			// The adapter gets the session's extended index as it is.
			e.ExtendedIndex = e.SessionData.ExtendedIndex;
		}

		/// <summary>
		/// Prepares the last screen (menu tree, policy, images, file links), lets the view show it
		/// and hands the user's action back in e.Action; may instead return early with a download
		/// action.
		/// </summary>
		private void Adapter_RequestScreenEvent (object sender, RequestScreenEventArgs e)
		{
			logger.Debug("RequestScreenEvent vom Adapter empfangen...");
			ReadLegacyPresentationConfigIfNeeded (e.SessionData);
			ReadAdditionalScreenStructureInfo (e.SessionData);

			// Invalidcharset laden
			if (e.SessionData.ConfigClient.PresentationConfig.InvalidCharMask == null) {
				logger.Debug ("Die Liste der ungültigen Zeichen werden geladen...");
				try {
					e.SessionData.ConfigClient.PresentationConfig.InvalidCharMask = ResourceProvider.LoadInvalidCharSetMask (e.SessionData);
				} catch (NotInCacheException caex) {
					logger.DebugException (caex, "Die Liste der ungültigen Zeichen nicht geladen.");
				}
			}

			if (e.SessionData.Screens.Count > 0) {
				var lastScreen = e.SessionData.Screens.Last();

				//Wird ein Menubaum oder ein Screen geladen
				if (lastScreen is ScreenStructureMenu) {
					var lastMenu = lastScreen as ScreenStructureMenu;

					e.SessionData.Status = new ScreenStatus();
					e.SessionData.Status.Text = "Der Menubaum wird geladen...";
					// The status goes through the same path as an adapter status event, including
					// the configuration and icon reads.
					Adapter_ShowStatusEvent (this, new NetworkClientEventArgs (e.SessionData));

					// IsRegistered makes registration and menu file loading happen only once per
					// menu structure, however often the menu is requested.
					if (!lastMenu.IsRegistered) {
						// Den MenuBaum in den Cache laden
						ResourceProvider.RegisterInstance (e.SessionData, false);
						lastMenu.IsRegistered = true;

						// Es wird der Screen des Menuprogramms geladen.
						try {
							//Neuen Menubaum mit der Menudatei erstellen
							var menu = new ScreenMenuTree ();
							menu.Menufile = ResourceProvider.GetMenuFile (e.SessionData);
							lastMenu.Elements.Add (menu);
						} catch (Exception ex) {
							// Any failure while loading the menu file is wrapped in a
							// NetworkClientException that keeps the cause as inner exception.
							throw new NetworkClientException ("Fehler beim laden der Menudatei", ex);
						}
					}
				} else { //Bildschirm
					// Screens are registered with true and menus with false; screens are
					// registered again on every request.
					ResourceProvider.RegisterInstance (e.SessionData, true);
					List<ScreenFunctionAdditional> additionalFunctionItemList;

					// Alle Zusatzfunktionen aus dem Bildschirm ausbauen ...
					additionalFunctionItemList = lastScreen.Elements.WhereScreenElement (x => x is ScreenFunctionAdditional).Cast<ScreenFunctionAdditional> ().ToList ();

					// ... aus dem Bildschirm entfernen ...
					lastScreen.Elements.RemoveAll (x => x is ScreenFunctionAdditional);
					// ... und gleich wieder einbauen.
					lastScreen.Elements.AddRange (additionalFunctionItemList);

					//Policy anwenden
					CheckAndApplyPolicy (e.SessionData, lastScreen);

					// Images, file link icons and delayed downloads are handled only when the
					// adapter allows extra data for this request.
					if (e.CanRetrieveAdditionalData) {
						{
							// Falls verzögerter Download, den Download jetzt anfangen
							if (!string.IsNullOrEmpty(e.SessionData.DelayedDownload)) {
								e.SessionData.Status = new ScreenStatus();
								e.SessionData.Status.Text = $"Die Datei {e.SessionData.DelayedDownload} wird heruntergeladen...";
								View.ShowStatus (e.SessionData);
								// Status is cleared after being shown so it does not appear on the
								// next screen.
								e.SessionData.Status = null;
								//keine Resource!
								var loadAction = new LoadBinaryFileAction () {
									FileName = e.SessionData.DelayedDownload ,
									TargetStream = ResourceProvider.SaveStreamToCache (e.SessionData, ResourceProvider.CleanUpFileName ("IFS" + Path.DirectorySeparatorChar + e.SessionData.DelayedDownload))
								};
								e.Action = loadAction;
								//nicht weiter machen, nur zu uns zurück
								return;
							}

							// For each image, retrieve it. Note: we only download the first image, we'll download the
							// remaining ones next time RequestScreen is posted.
							IEnumerable<ScreenElement> screenElements = lastScreen.Elements.WhereScreenElement (x => x is ScreenImage && (x as ScreenImage).Image == null);

							foreach (ScreenImage image in screenElements) {
								image.Image = ResourceMultiSizeImage.GetResource (image.Name, ResourceProvider.GetSessionTempDir(e.SessionData));

								if (image.IfsImage) {
									// Only resources with Undefined status are fetched; resources
									// already loading, loaded or failed are left alone.
									if (image.Image.Status == AsyncResourceStatus.Undefined) {
										// With server support the image goes through
										// UpdateResource; otherwise the local copy is checked and,
										// when its length differs from the size the screen
										// announces, a binary file load for that single image is
										// returned and the remaining images wait for the next
										// request.
										if (e.SessionData.IsFeatureSupported (ServerFeature.IFS_IMAGE)) {
											ResourceProvider.UpdateResource (e.SessionData, image.Image);
										} else {
											// If the screen may request multiple images downloading them all at the same
											// time can lead to undesired behaviour, is it really feasible to support this at all?

											image.Image.LoadInfo ();
											if (image.Image.Length != image.Size) {
												//keine Resource!
												var loadAction = new LoadBinaryFileAction () {
													FileName = image.Name,
													TargetStream = ResourceProvider.SaveStreamToCache (e.SessionData, image.Name)
												};
												e.Action = loadAction;
												return;
											}
										}
									}
								} else {
									//Da nur der Dateiname gesendet wird, muss die Resource auf den IfsPfad zeigen
									try {
										// Non-IFS names are used as local paths; the creation time
										// becomes the timestamp, and any exception from using the
										// path marks the image Failed instead of stopping the
										// screen.
										image.Image.FullPath = image.Name;
										image.Image.Timestamp = (new FileInfo(image.Name)).CreationTime;
										image.Image.Exists = true;
										image.Image.Status = AsyncResourceStatus.Success;
									} catch (Exception ex) {
										logger.DebugFormatException (ex, "Datei konnte nicht geladen werden. {0}", image.Name);
										image.Image.Status = AsyncResourceStatus.Failed;
									}
								}
							}
						}

						// For every FileLink column, each top-level record and each direct
						// sub-record gets an image resource from the cell's first line; Union
						// lists a record that appears in both sets only once.
						ScreenContainer container = lastScreen.Elements.FindScreenElement (x => x is ScreenContainer) as ScreenContainer;

						if (container != null) {
							foreach (ScreenColumn col in container.Columns.Where(x => x.DataType == DataType.FileLink)) {
								//get me all the child records
								foreach (ScreenRecord rec in container.Records.Union (container.Records.SelectMany (x => x.SubRecords))) {
									var colIndex = container.Columns.IndexOf (col);
									// Records with fewer cells than the column index are skipped,
									// and cells that already have an image are not requested
									// again.
									if (rec.Cells.Count > colIndex) {
										var cell = rec.Cells [colIndex];
										if (cell.Image == null) {
											cell.Image = ResourceMultiSizeImage.GetResource (cell.FirstLine);
											ResourceProvider.UpdateResource (e.SessionData, cell.Image);
										}
									}
								}
							}
						}
					}
				}
			}

			// The order matters: subscribers see the finished screen before painting, the view's
			// returned action goes back to the adapter, subscribers then see the entered fields,
			// and the changed presentation data is saved last.
			OnBeforePaintingScreen (new NetworkClientEventArgs (e.SessionData));
			e.Action = View.RequestScreen (e.SessionData);
			OnBeforeSendingFields (new NetworkClientEventArgs (e.SessionData));

			//Aktualisierte Cachdaten speichern
			WriteLegacyPresentationConfigIfNeeded (e.SessionData);
		}

		/// <summary>
		/// Makes sure the configuration and icon of the last screen exist before the view shows the
		/// status in SessionData.Status.
		/// </summary>
		private void Adapter_ShowStatusEvent (object sender, NetworkClientEventArgs e)
		{
			logger.Debug("ShowStatusEvent vom Adapter empfangen...");

			ReadLegacyPresentationConfigIfNeeded (e.SessionData);
			ReadAdditionalScreenStructureInfo (e.SessionData);

			View.ShowStatus (e.SessionData);
		}

		/// <summary>
		/// Records the successful login in the saved profiles: finds or creates the profile with
		/// the same server address, port and library, updates it and saves, then raises LoggedOn.
		/// </summary>
		private void Adapter_LoggedOn (object sender, NetworkClientEventArgs e)
		{
			logger.Debug("LoggedOn vom Adapter empfangen...");
			logger.Client ("Das Login war erfolgreich!");
			//Add new login profile (without the login dialog no configuration was set as the last used one: then the session's)
			var lastUsed = loginInformation.LastUsedConfiguration ?? e.SessionData.ConfigClient;
			// Profiles are matched by address, port and library only; a different name updates the
			// existing profile's name instead of adding another.
			var profile = loginInformation.Configurations.FirstOrDefault(x => x.ServerAddress == lastUsed.ServerAddress && x.Port == lastUsed.Port && x.Library == lastUsed.Library);
			if (profile == null) {
				profile = new ConfigClient ();
				profile.ServerAddress = lastUsed.ServerAddress;
				profile.Port = lastUsed.Port;
				profile.Library = lastUsed.Library;
				loginInformation.Configurations.Add (profile);
			}
			profile.LastUserId = e.SessionData.LoginUserId;
			profile.Name = lastUsed.Name;
			profile.LastUsedDate = DateTime.Now;

			//Config Parameter speichern
			ResourceProvider.SaveLoginInformation(loginInformation);
			OnLoggedOn (e);
		}

		/// <summary>
		/// Runs the session's command after variable substitution; only failures of the execution
		/// itself are caught and shown as an error message, while substitution errors reach the
		/// adapter.
		/// </summary>
		private void Adapter_ExecuteCommand (object sender, NetworkClientEventArgs e)
		{
			logger.Debug("ExecuteCommand vom Adapter empfangen...");

			ReadLegacyPresentationConfigIfNeeded (e.SessionData);
			ReadAdditionalScreenStructureInfo (e.SessionData);

			ReplaceVarsEventArgs replaceVarsArgs = new ReplaceVarsEventArgs (e.SessionData);
			// No current screen is set, so %pgm% becomes the login program and %fld placeholders
			// get their defaults.
			replaceVarsArgs.SourceString = e.SessionData.Command;

			Adapter_ReplaceVars (this, replaceVarsArgs);

			try {
				ResourceProvider.ExecuteCommand (e.SessionData, replaceVarsArgs.TargetString);
			} catch (Exception ex) {
				//  If it can't, alert the user.
				logger.DebugException (ex, "Der Befehl kann nicht ausgeführt werden.");

				e.SessionData.Message = new ELVAZO.NetworkClient.Model.ScreenMessage();
				e.SessionData.Message.MessageType = ELVAZO.NetworkClient.Model.Enums.MessageType.Error;
				e.SessionData.Message.Text = "Der Befehl kann nicht ausgeführt werden: " + Environment.NewLine + ex.Message;
				// Shows the message through RequestScreen; the message is removed afterwards so
				// later screens don't repeat it.
				View.RequestScreen (e.SessionData);
				e.SessionData.Message = null;
			}
		}

		private void Adapter_ClearRememberedLogin (object sender, NetworkClientEventArgs e)
		{
			// Only logs the request; nothing is cleared here.
			logger.Debug("ClearRememberedLogin vom Adapter empfangen...");
		}

		private void Adapter_PolicyReceived (object sender, NetworkClientEventArgs e)
		{
			// Writes the session's policy lines; SessionData.Policy must not be null at this
			// point.
			ResourceProvider.WritePolicy (e.SessionData, e.SessionData.Policy.ToArray ());
		}

		/// <summary>
		/// Turns e.SourceString into e.TargetString by replacing placeholders in a fixed order:
		/// %lib%, %adr%, %usr%, %pgm%, %ddxp%, %fld…%, %key%, %spl…% and finally
		/// ResourceProvider.ReplaceVariables. Matching is case-sensitive, so upper-case
		/// placeholders reach only the last step.
		/// </summary>
		private void Adapter_ReplaceVars (object sender, ReplaceVarsEventArgs e)
		{
			string outdata;
			outdata = e.SourceString;

			try {
				// string.Replace with a null value removes the placeholder, so a missing library,
				// address or user id yields an empty part.
				outdata = outdata
					.Replace("%lib%", e.SessionData.ConfigClient.Library)
					.Replace("%adr%", e.SessionData.ConfigClient.ServerAddress)
					.Replace("%usr%", e.SessionData.LoginUserId);
				if (e.CurrentScreen != null) { outdata = outdata.Replace("%pgm%", e.CurrentScreen.ProgramName); } else { outdata = outdata.Replace("%pgm%", e.SessionData.LoginProgram); }
                //This replacement variable is not used anymore in ELVAZO Web
                if (outdata.Contains("%ddxp%"))
                {
                    outdata = outdata.Replace("%ddxp%", "");
                    logger.Debug("Der Ersatzausdruck %ddxp% wird nicht mehr unterstützt.");
                }

                int startIndex, endIndex;
				string sourceValue;
				string targetValue;

				// Replace %FLD% values (if possible)
				while (outdata.Contains("%fld")) {
					startIndex = outdata.IndexOf("%fld");
					endIndex = outdata.IndexOf("%", startIndex + 1);
					sourceValue = outdata.Substring (startIndex, endIndex - startIndex);

					string fieldname = sourceValue.Substring (4);
					targetValue = "";

					if (fieldname.Contains ("=")) {
						var index = fieldname.IndexOf ("=");
						targetValue = fieldname.Substring (index + 1);
						fieldname = fieldname.Substring (0, index);
					}

					if (e.CurrentScreen != null) {
						fieldname = fieldname.ToUpperInvariant ();

						//Find the screen field
						var screenField = e.CurrentScreen.Elements.FindScreenField (x => x.Name.ToUpperInvariant() == fieldname);

						if (screenField != null) {
							targetValue = (!string.IsNullOrWhiteSpace (screenField.Data))
								? screenField.Data
								: targetValue;
						}
					}

					// The closing % is not part of sourceValue, so it is added back to match the
					// whole token.
					outdata = outdata.Replace (sourceValue + "%", targetValue);
				}

				// Replace %KEY% value (if possible)
				if (e.CurrentRecord != null) {
					// Without a current record %key% is removed.
					outdata = outdata.Replace ("%key%", e.CurrentRecord.Key);
				} else {
					outdata = outdata.Replace ("%key%", "");
				}

				//Replace %spl% Values (if possible)
				while (outdata.Contains("%spl")) {
					startIndex = outdata.IndexOf ("%spl");
					endIndex = outdata.IndexOf ("%", startIndex + 1);
					sourceValue = outdata.Substring (startIndex, endIndex - startIndex);

					string columnRange = sourceValue.Substring (4);
					targetValue = "";

					if (columnRange.Contains ("=")) {
						var index = columnRange.IndexOf ("=");
						targetValue = columnRange.Substring (index + 1);
						columnRange = columnRange.Substring (0, index);
					}

					if (e.CurrentRecord != null) {
						var rangeParts = columnRange.Split (':');

						var sourceColumn = Convert.ToInt32 (rangeParts [0], System.Globalization.NumberFormatInfo.InvariantInfo);
						var startPosition = Convert.ToInt32 (rangeParts [1], System.Globalization.NumberFormatInfo.InvariantInfo);
						var endPosition = Convert.ToInt32 (rangeParts [2], System.Globalization.NumberFormatInfo.InvariantInfo);

						// A column beyond the record's cell count is only logged and the default
						// stays.
						if (e.CurrentRecord.Cells.Count >= sourceColumn) {
							string cellText = e.CurrentRecord.Cells [sourceColumn - 1].FirstLine.PadRight (endPosition);

							if (!string.IsNullOrWhiteSpace (cellText)) {
								targetValue = cellText.Substring (startPosition - 1, (endPosition - startPosition) + 1).Trim ();
							}
						} else {
							logger.DebugFormat ("Die Spalte Nummer {0} existiert nicht.", sourceColumn);
						}
					}

					outdata = outdata.Replace (sourceValue + "%", targetValue);
				}

				//Replace %adr%, %pgm%, %usr% Values (if possible)
				outdata = ResourceProvider.ReplaceVariables (e.SessionData, outdata);
			} catch (Exception ex) {
				// Any failure is wrapped with the string as far as it was substituted, so the
				// message shows which step was reached.
				throw new Exception (string.Format ("Fehler beim Ersetzen der Ersatzvariabeln {0}", outdata), ex);
			}

			e.TargetString = outdata;
		}

		#region  "Download"

		/// <summary>
		/// Shared by the three download handlers: Started creates the file and writer,
		/// RecordReceived appends to it, Completed closes it and converts the file, so the adapter
		/// must raise them in that order.
		/// </summary>
		string fileDownloadName = null;
		StreamWriter fileDownloadWriter = null;

		private void Adapter_FileDownloadStarted (object sender, NetworkClientEventArgs e)
		{
			ReadLegacyPresentationConfigIfNeeded (e.SessionData);
			ReadAdditionalScreenStructureInfo (e.SessionData);

			// Create a temporary file
			fileDownloadName = ResourceProvider.GetTempFile ();
			// FileMode.Create truncates an existing temporary file; the text is written with
			// Encoding.Default.
			fileDownloadWriter = new StreamWriter (new FileStream (fileDownloadName, FileMode.Create), System.Text.Encoding.Default);
			// The data that arrives with the start event is the first line of the file.
			fileDownloadWriter.WriteLine (e.SessionData.FileDownloadData);
		}

		private void Adapter_FileDownloadRecordReceived (object sender, NetworkClientEventArgs e)
		{
			fileDownloadWriter.WriteLine (e.SessionData.FileDownloadData);
		}

		/// <summary>
		/// Closes the temporary file, works out the target file and type (fixed, suggested or
		/// chosen in a save dialog), converts the file with the matching target writer and offers
		/// to open it.
		/// </summary>
		private void Adapter_FileDownloadCompleted (object sender, FileDownloadCompletedEventArgs e)
		{
			// Closed first so all lines are written before FileConverter reads the file.
			fileDownloadWriter.Close ();

			bool downloadIsForAccess = false;
			bool hasFixedTargetFile = false;
			string targetFileType;
			string targetFile;
			DialogAction targetFileDialog;
			ConfigPresentationMask presentationConfig;
			ScreenStructure lastScreen;

			targetFileType = null;
			targetFile = null;
			targetFileDialog = null;
			presentationConfig = null;
			lastScreen = null;

			if (e.SessionData.Screens.Count > 0) {
				lastScreen = e.SessionData.Screens.Last();
				presentationConfig = lastScreen.MaskPresentationConfig;
			}

			//Bei diesen beiden Listenvarianten wird eine DAT-Datei erstellt
			if (e.FileDownloadParameter.Listenvariante == "@C" || e.FileDownloadParameter.Listenvariante == "@D") {
				downloadIsForAccess = true;
			}

			if (!string.IsNullOrEmpty(e.FileDownloadParameter.Zieldatei)) {
				// A leading "?" marks the name only as a suggestion for the save dialog; without
				// it the name is fixed and no dialog is shown.
				if (e.FileDownloadParameter.Zieldatei.StartsWith ("?")) {
					targetFile = e.FileDownloadParameter.Zieldatei.Substring (1);
				} else {
					targetFile = e.FileDownloadParameter.Zieldatei;
					hasFixedTargetFile = true;
				}

				var replaceVarsArgs = new ReplaceVarsEventArgs (e.SessionData);
				replaceVarsArgs.CurrentScreen = lastScreen;
				replaceVarsArgs.SourceString = targetFile;
				// The last screen is passed so %fld placeholders in the name take values from its
				// fields.
				Adapter_ReplaceVars (this, replaceVarsArgs);
				targetFile = replaceVarsArgs.TargetString;

				targetFileType = Path.GetExtension (targetFile);

				// Path.GetExtension keeps the dot, so ".xlsx" becomes "xlsx"; a name without an
				// extension gives "".
				if (targetFileType.StartsWith (".")) {
					targetFileType = targetFileType.Substring (1);
				}
			}

			// Ask for the target file is there is no target file defined
			if (!hasFixedTargetFile) {
				var saveDialog = new ScreenDialogSave ();
				saveDialog.Title = "Datei speichern unter...";
				if (string.IsNullOrEmpty(targetFile)) {
					// Without a given name the dialog suggests the last file saved for this mask.
					if (presentationConfig != null) {
						saveDialog.Filename = presentationConfig.LastUsedFileMakerFile;
					}
				} else {
					saveDialog.Filename = targetFile;
				}
				if (downloadIsForAccess) {
					saveDialog.Filter = C_FILTER_ALL;
					saveDialog.InitialDir = e.SessionData.ConfigClient.PresentationConfig.LastUsedFileMakerPathDat;
				} else {
					//F12-Download (Excel, etc.)
					saveDialog.Filter = C_FILTER_FORMATS;
					saveDialog.InitialDir = e.SessionData.ConfigClient.PresentationConfig.LastUsedFileMakerPath;
					if (!string.IsNullOrEmpty(targetFileType)) {
						// Counts the parts before the first one ending with the type and converts
						// the count to a 1-based pair index: "xlsx" first matches part 11
						// ("*.xlsx", since part 10 ends with ")"), so (11+1)/2 = 6; "csv" matches
						// part 1, giving 1. A type that matches no part, including one in
						// different case, counts all 12 parts and also gives 6.
						saveDialog.FilterIndex = ((C_FILTER_FORMATS.Split ('|')).TakeWhile (x => (x.EndsWith (targetFileType) == false)).Count ()+1) / 2 ;
					} else {
						saveDialog.FilterIndex = e.SessionData.ConfigClient.PresentationConfig.LastUsedFileMakerFilterIndex;
					}
				}

				var result = View.ShowDialog (e.SessionData, saveDialog);
				if (result is DialogAction) {
					targetFileDialog = result as DialogAction;
					targetFile = targetFileDialog.File;
					if (downloadIsForAccess) {
						targetFileType = "DAT";
					} else {
						// Reverse of the mapping above: index 6 skips 11 parts to "*.xlsx" and
						// drops "*." to get "xlsx".
						targetFileType = C_FILTER_FORMATS.Split ('|').Skip (targetFileDialog.FilterIndex * 2 - 1).FirstOrDefault().Substring (2);
					}
				} else {
					// A cancelled dialog gives an empty type, so no target file is created below.
					targetFileType = "";
				}
			}

			if (!string.IsNullOrEmpty(targetFileType)) {
				e.SessionData.Status = new ScreenStatus();
				e.SessionData.Status.Text = "Die Zieldatei wird erstellt...";

				View.ShowStatus (e.SessionData);
				e.SessionData.Status = null;

				// Now take the temporary stream and write it to the target stream using the File Maker
				try {
					// The factory picks the writer by type; the using block disposes it after the
					// conversion, even when the conversion throws.
					using (ITargetFile targetFileObject = TargetFileFactory.GetInstance (targetFileType)) {
						targetFileObject.Init (targetFile, e.FileDownloadParameter.ProgrammName, e.FileDownloadParameter.Listenvariante);
						FileConverter.ConvertFile (fileDownloadName, targetFileObject);
					}

					// Remembered paths, filter index and last file name change only after a save
					// through the dialog, never for a fixed target file.
					if (!hasFixedTargetFile) {
						if (downloadIsForAccess) {
							e.SessionData.ConfigClient.PresentationConfig.LastUsedFileMakerPathDat = Path.GetDirectoryName (targetFileDialog.File);
						} else {
							e.SessionData.ConfigClient.PresentationConfig.LastUsedFileMakerFilterIndex = targetFileDialog.FilterIndex;
							e.SessionData.ConfigClient.PresentationConfig.LastUsedFileMakerPath = Path.GetDirectoryName (targetFileDialog.File);
						}
						if (presentationConfig != null) {
							presentationConfig.LastUsedFileMakerFile = Path.GetFileName (targetFileDialog.File);
						}

						// Then ask the user if he wants to open it; if so, open it with the associated app.
						e.SessionData.Message = new ScreenMessage ();
						e.SessionData.Message.Text = string.Format ("Die Datei wurde nach '{0}' gespeichert. Wollen Sie diese jetzt öffnen?", targetFile);
						e.SessionData.Message.MessageType = MessageType.Question;
						e.SessionData.Message.Buttons = MessageButtons.YesNo;

						// Only an explicit Yes opens the file, through a START command.
						var messageAction = View.RequestScreen (e.SessionData) as MessageAction;
						if (messageAction != null && messageAction.Answer == MessageAnswer.Yes) {
							//ueber cmd.exe starten
							ResourceProvider.ExecuteCommand (e.SessionData, "START " + targetFile);
						}

						e.SessionData.Message = null;
					}
				} catch (Exception ex) {
					logger.DebugException (ex, "Fehler im File Maker.");

					e.SessionData.Message = new ScreenMessage ();
					e.SessionData.Message.Text = string.Format ("Die Datei konnte nicht exportiert werden: {0}{1}", Environment.NewLine, ex.Message);
					e.SessionData.Message.MessageType = MessageType.Error;
					e.SessionData.Message.Buttons = MessageButtons.OK;

					View.RequestScreen (e.SessionData);
					e.SessionData.Message = null;
				}
			}
		}

		#endregion

		#region  "FileTransfer"

		private void Adapter_CreateShellLink (object sender, CreateShellLinkEventArgs e)
		{
			// Creates the shell link for the named file through the ResourceProvider.
			ResourceProvider.CreateMultimediaShellLink (e.SessionData, e.FileName);
		}

		/// <summary>
		/// Finishes a pending delayed download, or otherwise updates the status of the image that
		/// was requested under the loaded file name.
		/// </summary>
		private void Adapter_BinaryFileLoaded (object sender, BinaryFileLoadedEventArgs e)
		{
			ReadLegacyPresentationConfigIfNeeded (e.SessionData);
			ReadAdditionalScreenStructureInfo (e.SessionData);

			// Is there a delayed download waiting?
			if (!string.IsNullOrEmpty(e.SessionData.DelayedDownload)) {
				// If so, check if it is in cache
				Resource delayedDownloadResource = Resource.GetResource (ResourceProvider.CleanUpFileName ("IFS" + Path.DirectorySeparatorChar + e.FileName), ResourceProvider.GetSessionTempDir(e.SessionData));
				delayedDownloadResource.LoadInfo ();

				// A file of zero length counts as not received and is reported as an error.
				if (delayedDownloadResource.Length > 0) {
					// If prompt is enabled, prompt the user for save location
					if (e.SessionData.DelayedDownloadPrompt) {
						var saveDialog = new ScreenDialogSave ();
						saveDialog.Title = "Datei speichern unter...";
						saveDialog.Filter = C_FILTER_ALL;
						saveDialog.Filename = Path.GetFileName (e.FileName);
						saveDialog.InitialDir = Path.GetDirectoryName(e.SessionData.ConfigClient.PresentationConfig.LastUsedSavePath);
						var result = View.ShowDialog (e.SessionData, saveDialog);

						if (result is DialogAction) {
							var targetFileDialog = result as DialogAction;
							// The cached copy is copied over any existing target and then deleted;
							// a cancelled dialog leaves it in the cache.
							File.Copy (delayedDownloadResource.FullPath, targetFileDialog.File, true);
							File.Delete (delayedDownloadResource.FullPath);
						}
					} else {
						// If not, transfer the file
						var targetFile = "START " + delayedDownloadResource.FullPath;
						var replaceVarsArgs = new ReplaceVarsEventArgs (e.SessionData);
						replaceVarsArgs.SourceString = targetFile;
						Adapter_ReplaceVars (this, replaceVarsArgs);
						targetFile = replaceVarsArgs.TargetString;
						ResourceProvider.ExecuteCommand (e.SessionData, targetFile);
					}
				} else {
					// Alert the user that the file was not downloaded
					e.SessionData.Message = new ScreenMessage ();
					e.SessionData.Message.Text = string.Format ("Die Datei {0} konnte nicht empfangen werden, die Dateigrösse ist 0 bytes.", e.FileName);
					e.SessionData.Message.MessageType = MessageType.Error;
					e.SessionData.Message.Buttons = MessageButtons.OK;

					View.RequestScreen (e.SessionData);
					e.SessionData.Message = null;
				}

				// Cleared in every branch so the next screen request does not start the same
				// download again.
				e.SessionData.DelayedDownload = null;
				e.SessionData.DelayedDownloadPrompt = false;
			} else {
				// Otherwise, check if it's an image and update the image instance pointed to
				if (e.SessionData.Screens.Count > 0) {
					ScreenStructure lastScreen = e.SessionData.Screens.Last ();
					// Only an image still in Undefined status with exactly the loaded name is
					// updated; zero length marks it Failed, anything else Success.
					ScreenImage image = lastScreen.Elements.FindScreenElement (x => x is ScreenImage && (x as ScreenImage).Image.Status == AsyncResourceStatus.Undefined && x.Name == e.FileName) as ScreenImage;

					if (image != null) {
						Resource mediaResource = Resource.GetResource (e.FileName, ResourceProvider.GetSessionTempDir(e.SessionData));
						mediaResource.LoadInfo ();

						if (mediaResource.Length == 0) {
							image.Image.Status = AsyncResourceStatus.Failed;
						} else {
							image.Image.Status = AsyncResourceStatus.Success;
						}
					}
				}
			}
		}

		/// <summary>
		/// Supplies a local file to the adapter in e.BinaryStream after substituting variables in
		/// its name; a missing file leaves the stream unset.
		/// </summary>
		private void Adapter_BinaryFileRequested (object sender, BinaryFileRequestedEventArgs e)
		{
			var replaceVarsArgs = new ReplaceVarsEventArgs (e.SessionData);
			replaceVarsArgs.SourceString = e.FileName;
			Adapter_ReplaceVars (this, replaceVarsArgs);
			var fileName = replaceVarsArgs.TargetString;

			if (File.Exists (fileName)) {
				// In convert mode the file is not sent itself; a layout file from the session's
				// temp directory drives a conversion, and the stream lists the produced files.
				if (e.Convert) {
					try {
						var resource = Resource.GetResource ("DIASPLUS.TXT", ResourceProvider.GetSessionTempDir(e.SessionData));
						resource.LoadInfo ();
						if (!resource.Exists) {
							// A missing layout file is reported to the user through the
							// NotSupportedException handler below.
							throw new NotSupportedException ("Die ELVAZO Plus Layout Datei ist nicht vorhanden (DIASPLUS.TXT).");
						}

						//Read the layout file
						var layoutArray = File.ReadAllLines (resource.FullPath);

						// Generate a temporary folder to upload converted files
						string tempFolder = ResourceProvider.CreateTempWorkingDir (e.SessionData, DateTime.Now);
						// Call the ELVAZO Plus File Converter
						string[] outputFiles = ElvazoPlusFileConverter.ConvertFile (layoutArray, fileName, tempFolder, System.Environment.MachineName, DateTime.Now);
						// Each line holds a file name passed through PadExactRight with 10,
						// followed by the full path in the temp folder. The writer is flushed but
						// not disposed, since disposing it would also close the MemoryStream
						// handed back.
						e.BinaryStream = new MemoryStream ();
						StreamWriter sw = new StreamWriter (e.BinaryStream);
						foreach (var outputFile in outputFiles) {
							// Write each file name padded to 10 characters followed by its full path
							sw.WriteLine (outputFile.PadExactRight (10) + Path.Combine (tempFolder, outputFile));
						}
						// finish writing
						sw.Flush ();
						// Rewound so the adapter reads the list from the start.
						e.BinaryStream.Position = 0;
					} catch (NotSupportedException ex) {
						e.SessionData.Message = new ScreenMessage () {
							Text = ex.Message,
							Buttons = MessageButtons.OK,
							MessageType = MessageType.Error
						};
						View.RequestScreen (e.SessionData);
						e.SessionData.Message = null;
					}
				} else {
					try {
						// Loading errors are only logged, which also leaves e.BinaryStream unset.
						e.BinaryStream = ResourceProvider.LoadLocalFileStream (fileName);
					} catch (Exception ex) {
						logger.DebugFormatException (ex, "Die angeforderte Datei '{0}' ist kann nicht verarbeitet werden.", fileName);
					}
				}
			}
		}

		#region  "Config"

		private void Adapter_SaveConfig (object sender, NetworkClientEventArgs e)
		{
			// Writes the presentation configuration and, when set, the OSP configuration.
			WriteLegacyPresentationConfigIfNeeded (e.SessionData);
		}

		#endregion

		#endregion

		#endregion

		#endregion

		#region  "Additional Methods"

		/// <summary>
		/// Loads "&lt;ProgramName&gt;.ico" from the session temp directory into the last screen's
		/// Icon; runs on every call, a null stream leaves the icon unchanged and errors are only
		/// logged.
		/// </summary>
		private void ReadAdditionalScreenStructureInfo (SessionData sessionData)
		{
			ScreenStructure screenStructure;

			if (sessionData.Screens.Count > 0) {
				screenStructure = sessionData.Screens.Last ();

				try {
					Resource resource = Resource.GetResource (screenStructure.ProgramName + ".ico", ResourceProvider.GetSessionTempDir(sessionData));
                System.IO.Stream s = resource.GetStream();
                if (s != null)
                    screenStructure.Icon = new IconSet(s);
                    
				} catch (Exception ex) {
					logger.DebugFormatException (ex, "Das Programmicon für das Program {0} ist nicht verfügabr.", screenStructure.ProgramName);
				}
			}
		}

		/// <summary>
		/// Needed only for servers without ADDITIONAL_PROGRAM_INFO: loads the general presentation
		/// configuration and the last screen's menu or mask configuration, each only while it is
		/// still null, so repeated calls keep the values already loaded.
		/// </summary>
		private void ReadLegacyPresentationConfigIfNeeded (SessionData sessionData)
		{
			ScreenStructure screenStructure;

			// If it doesn't understand network client 1.3 features
			if (!sessionData.IsFeatureSupported (ServerFeature.ADDITIONAL_PROGRAM_INFO)) {
				//Sind die Allgemeinen Daten bereits vorhanden?
				if (sessionData.ConfigClient.PresentationConfig == null) { //VB6ClientReadInt
					sessionData.ConfigClient.PresentationConfig = ResourceProvider.VB6ReadPresentationConfiguration (sessionData);
					//Version 1.3.1-113
					sessionData.ConfigClient.PresentationConfig.UseUniformSizes = false;
				}

				//Sind Maskeneigenschaften bereits vorhanden?
				if (sessionData.Screens.Count > 0) {
					screenStructure = sessionData.Screens.Last ();

					if (screenStructure is ScreenStructureMenu) {
						//Only load CFG at the first request for menues
						if (screenStructure.MaskPresentationConfig == null) { //VB6ClientReadMenu
							screenStructure.MaskPresentationConfig = ResourceProvider.VB6ReadMenuMaskPresentationConfig (sessionData);
						}
					} else {
						//Only load CFG at the first request for classic masks
						if (screenStructure.MaskPresentationConfig == null) { //VB6ClientReadMask
							screenStructure.MaskPresentationConfig = ResourceProvider.VB6ReadMaskPresentationConfig (sessionData);
						}
					}
				}
			}
		}

		/// <summary>
		/// Counterpart of the read method: without ADDITIONAL_PROGRAM_INFO writes the general and
		/// the last screen's configuration, and in every case writes the OSP configuration when one
		/// is set. PresentationConfig must not be null.
		/// </summary>
		private void WriteLegacyPresentationConfigIfNeeded (SessionData sessionData)
		{
			ScreenStructure screenStructure;

			// If it doesn't understand network client 1.3 features
			if (!sessionData.IsFeatureSupported (ServerFeature.ADDITIONAL_PROGRAM_INFO)) {
				ResourceProvider.VB6WritePresentationConfig (sessionData, sessionData.ConfigClient.PresentationConfig);

				if (sessionData.Screens.Count > 0) {
					screenStructure = sessionData.Screens.Last ();

					if (screenStructure is ScreenStructureMenu) {
						ResourceProvider.VB6WriteMenuMaskPresentationConfig (sessionData, screenStructure.MaskPresentationConfig);
					} else {
						ResourceProvider.VB6WriteMaskPresentationConfig (sessionData, screenStructure.MaskPresentationConfig);
					}
				}
			}

			if (sessionData.ConfigClient.PresentationConfig.OSPConfig != null) {
				ResourceProvider.VB6WriteOSPConfig (sessionData);
			}
		}

		/// <summary>
		/// Applies the policy once per screen, guarded by PolicyApplied; the screen's own lines
		/// take precedence, otherwise the session policy is read once and scanned for this screen's
		/// section. Each line is padded to 128 characters so the fixed-column substrings in
		/// ApplyPolicyLine never run past its end.
		/// </summary>
		private void CheckAndApplyPolicy (SessionData sessionData, ScreenStructure screenStructure)
		{
			if (screenStructure.Policy.Count > 0) {
				if (!screenStructure.PolicyApplied) {
					screenStructure.HasPolicy = true;
					screenStructure.PolicyApplied = true;
					// Every line of the screen's own policy is applied; a failing line is logged
					// and the next one is still applied.
					for (int i = 0; i < screenStructure.Policy.Count; i++) {
						try {
							string rec = screenStructure.Policy[i].PadRight (128, ' ');
							ApplyPolicyLine(sessionData, screenStructure, rec);
						} catch (Exception ex) {
							logger.DebugFormatException(ex, "Fehler in Policyzeile '{0}'", screenStructure.Policy[i]);
						}
					}
				}
			} else {
				// The session policy is read at most once and then reused for all screens.
				if (sessionData.Policy == null)
					sessionData.Policy = ResourceProvider.ReadPolicy (sessionData).ToList ();

				if (! screenStructure.PolicyApplied) {
					screenStructure.PolicyApplied = true;
					screenStructure.HasPolicy = false;

					for (int i = 0; i < sessionData.Policy.Count; i++) {
						string rec = sessionData.Policy[i].PadRight (128, ' ');

						try {
							// A 'W' line starts a section: program name in columns 2–11, mask name
							// in 13–22, so "W PGM01     MASK01" matches program PGM01 with mask
							// MASK01.
							if (rec[0] == 'W') {
								if (rec.Substring (2, 10).Trim () == screenStructure.ProgramName && rec.Substring (13, 10).Trim () ==  screenStructure.MaskName) {
									screenStructure.HasPolicy = true;
								} else {
									// The first 'W' line after the matching section ends the scan;
									// lines before the match are skipped because HasPolicy is
									// still false.
									if (screenStructure.HasPolicy) {
										return;
									}
								}
							} else if (screenStructure.HasPolicy) {
								ApplyPolicyLine(sessionData, screenStructure, rec);
							}
						} catch (Exception ex) {
							logger.DebugFormatException(ex, "Fehler in Policy, Zeile {0}", i+1);
						}
					}
				}
			}
		}

		/// <summary>
		/// Applies one padded policy line to the screen, chosen by its first character; the other
		/// fields sit at fixed columns. Letters without a case are ignored.
		/// </summary>
		private void ApplyPolicyLine(SessionData sessionData, ScreenStructure screenStructure, string rec) {
			ScreenField field;
			ScreenContainer container;
			int columnNumber;
			string colorCode;
			ScreenFunctionExternalApp externalApplication;
			int start;
			int end;
			string[] splitted;
			ScreenAufgabengruppenItem aufgabengruppenItem;

			field = null;
			container = null;

			// Change status of the items in the screen
			switch (rec [0]) {
				case 'P':
					// Field names are matched exactly after trimming, unlike the case-insensitive
					// match in Adapter_ReplaceVars.
					field = screenStructure.Elements.FindScreenField (x => x.Name == rec.Substring (2, 10).Trim ());

					if (field != null) {
						field.HasPolicy = true;

						// The two-letter code in columns 13–14 sets one rule; PR, HI and IV all
						// make the field protected.
						switch (rec.Substring (13, 2)) {
							case "MM":
								field.MustModify = true;
								break;
							case "MV":
								field.MustVisit = true;
								break;
							case "NB":
								field.MustNotBlank = true;
								break;
							case "BL":
								field.MustBlank = true;
								break;
							case "ST":
								field.SelectText = true;
								break;
							case "PR":
								field.DisplayMode = FieldDisplayMode.ProtectedField;
								break;
							case "HI":
								field.DisplayMode = FieldDisplayMode.ProtectedField;
								field.Hidden = true;
								break;
							case "IV":
								field.DisplayMode = FieldDisplayMode.ProtectedField;
								field.Invisible = true;
								break;
							// CP sets the focus only while the field is still editable, so a PR
							// line placed earlier for the same field cancels a later CP.
							case "CP":
								if (field.DisplayMode == FieldDisplayMode.Editable)
									screenStructure.PolicyFocus = field;
								break;
							default:
								break;
						}

						// Description in columns 16–45, default data in 47–66 (used only when the
						// field is empty), low range in 68–87 and high range in 89–108; a
						// non-blank part overrides the field's value.
						if (rec.Substring (16, 30).Trim () != "")
							field.Description = rec.Substring (16, 30).Trim ();

						if (rec.Substring (47, 20).Trim () != "") {
							if (field.IsEmpty ()) {
								field.Data = rec.Substring (47, 20).Trim ();
							}
						}

						// Convert.ToDecimal uses the current culture; a value it cannot parse
						// throws, leaving the settings above applied and the high range unset, and
						// the caller logs the line.
						if (rec.Substring (68, 20).Trim () != "")
							field.RangeLow = Convert.ToDecimal(rec.Substring (68, 20));

						if (rec.Substring (89, 20).Trim () != "")
							field.RangeHigh = Convert.ToDecimal(rec.Substring (89, 20));

					} else {
						logger.DebugFormat("Das in Policy definierte Feld wurde nicht gefunden: {0}", rec);
					}

					break;

				case 'I':
					field = screenStructure.Elements.FindScreenField (x => x.Name == rec.Substring (2, 10).Trim ());

					if (field != null) {
						// Info text starts at column 13; each <BR>, in any case, becomes a line
						// break.
						field.InfoBox = Regex.Replace (rec.Substring (13).Trim (), "<BR>", Environment.NewLine, RegexOptions.IgnoreCase);
					} else {
						logger.DebugFormat("Das in Policy definierte Feld wurde nicht gefunden. {0}", rec);
					}

					break;

				case 'K':
					logger.DebugFormat("Die Policy für Kalenderdefinitionen wird nicht unterstützt. {0}", rec);
					break;

				case 'C':
					field = screenStructure.Elements.FindScreenField (x => x.Name == rec.Substring (2, 10).Trim ());

					if (field != null) {
						// Three six-digit hex colors at columns 13, 20 and 27 set the field, text
						// and title colors; a blank part leaves that color unchanged.
						if (rec.Substring (13, 6).Trim () != "")
							field.ColorField = ColorTranslator.FromHtml ("#" + rec.Substring (13, 6));

						if (rec.Substring (20, 6).Trim () != "")
							field.ColorText = ColorTranslator.FromHtml ("#" + rec.Substring (20, 6));

						if (rec.Substring (27, 6).Trim () != "")
							field.ColorTitle = ColorTranslator.FromHtml ("#" + rec.Substring (27, 6));
					} else {
						logger.DebugFormat("Das in Policy definierte Feld wurde nicht gefunden. {0}", rec);
					}

					break;

				case 'B':
					// Column number in columns 2–7, 1-based: "B 000003 Y" colors the third column
					// with the preset for Y.
					columnNumber = Convert.ToInt32 (rec.Substring (2, 6), System.Globalization.NumberFormatInfo.InvariantInfo);
					container = screenStructure.Elements.FindScreenElement (x => x is ScreenContainer) as ScreenContainer;

					if (container != null) {
						if (container.Columns.Count >= columnNumber) {
							colorCode = rec.Substring (9, 6).Trim ();

							// A single letter selects one of five preset colors, and other single
							// letters change nothing; longer codes are read as hex colors.
							if (colorCode.Length == 1) {
								switch (colorCode) {
									case "R":
										container.Columns [columnNumber - 1].AlternativeColor = Color.FromArgb(255, 224, 224);
										break;
									case "G":
										container.Columns [columnNumber - 1].AlternativeColor = Color.FromArgb(224, 255, 224);
										break;
									case "B":
										container.Columns [columnNumber - 1].AlternativeColor = Color.FromArgb(224, 224, 255);
										break;
									case "Y":
										container.Columns [columnNumber - 1].AlternativeColor = Color.FromArgb(255, 255, 208);
										break;
									case "A":
										container.Columns [columnNumber - 1].AlternativeColor = Color.FromArgb(240, 240, 240);
										break;
								}
							} else {
								container.Columns [columnNumber - 1].AlternativeColor = ColorTranslator.FromHtml ("#" + colorCode);
							}
						} else {
							logger.DebugFormat("Die in Policy definierte Spalte {0} wurde nicht gefunden. {1}", columnNumber, rec);
						}
					} else {
						logger.DebugFormat("Diese Bildschirm enthält keinen Container. {0}", rec);
					}

					break;

				case 'E':
					externalApplication = new ScreenFunctionExternalApp ();

					// Button text in columns 2–31, command line from column 33 on.
					externalApplication.Text = rec.Substring (2, 30).Trim ();
					externalApplication.CommandLine = rec.Substring (33).Trim ();

					//Check for a shortcut and add it to the end!
					if (externalApplication.CommandLine.Contains ("%mnemonic=")) {
						start = externalApplication.CommandLine.IndexOf ("%mnemonic=");
						end = externalApplication.CommandLine.IndexOf ("%", start + 1);
						var mnemonicVar = externalApplication.CommandLine.Substring (start, end - start);
						var shortcutIndex = mnemonicVar.IndexOf ("=");
						var shortcutVar = mnemonicVar.Substring (shortcutIndex + 1);
						if (shortcutVar.StartsWith ("S-")) {
							externalApplication.Shift = true;
							shortcutVar = shortcutVar.Substring (2);
						}
						externalApplication.Shortcut = shortcutVar;
						externalApplication.CommandLine = externalApplication.CommandLine.Replace (mnemonicVar + "%", "");
					}

					// %top% puts the function on the screen itself; otherwise it becomes a popup
					// entry of the container, and without a container it is dropped with a log
					// entry.
					if (externalApplication.CommandLine.Contains ("%top%")) {
						externalApplication.CommandLine = externalApplication.CommandLine.Replace ("%top%", "");
						//Fügt die Funktion vor der Liste der Buchstabentasten ein.
						screenStructure.Elements.Add (externalApplication);
					} else {
						container = screenStructure.Elements.FindScreenElement (x => x is ScreenContainer) as ScreenContainer;

						if (container != null) {
							externalApplication.IsPopup = true;
							container.Elements.Add (externalApplication);
						} else {
							logger.DebugFormat("Diese Bildschirm enthält keinen Container. {0}", rec);
						}
					}

					break;

				case 'S':
					logger.DebugFormat("Die Policy für Spaltenumsortierungen wird nicht mehr unterstützt. {0}", rec);
					break;

				case 'A':
					// Needs at least four ';' parts: the name from index 2 of the first part, the
					// command as the third and fourth parts joined with "-", an optional fifth
					// part and an icon named after the third part; the last part keeps the padding
					// spaces added by the caller, and shorter lines are ignored.
					splitted = rec.Split (';');
					aufgabengruppenItem = new ScreenAufgabengruppenItem ();
					if (splitted.Length >= 4) {
						aufgabengruppenItem.Name = splitted [0].Substring (2);
						aufgabengruppenItem.Befehl = splitted [2] + "-" + splitted [3];
						if (splitted.Length >= 5) {
							aufgabengruppenItem.Ubidx = splitted [4];
						}
						aufgabengruppenItem.Icon = ResourceIcon.GetResource (splitted [2] + ".ico");
						ResourceProvider.UpdateResource (sessionData, aufgabengruppenItem.Icon);
						screenStructure.Elements.Add (aufgabengruppenItem);
					}
					break;

				// The letters D, F, G, H and J are accepted without any effect.
				case 'D':
					break;

				case 'F':
					break;

				case 'G':
					break;

				case 'H':
					break;

				case 'J':
					break;
			}
		}

		#endregion
	}
}
