/*
 * Supplies the interface's user-facing text through static accessors, each of which passes a fixed
 * dotted key and its English wording to Catalogue.Get through one of two private Get overloads.
 * Accessors that take no arguments use the two-parameter overload. Accessors that take arguments
 * pass them through the params overload, so the numbered placeholders in the English template can
 * be filled. Every accessor is expression-bodied, so the catalogue is asked again on each read and
 * this class stores nothing. SportName is the only member that branches: it picks a key from the
 * Core.Runtime.Sport case it receives.
 */
using System;
using System.Collections.Generic;
using Avalonia.Metadata;
using Core.Runtime;

namespace GUI.Localization;

// The whole interface talks to the user through this class. Two kinds of
// accessor:
//
//   * Plain properties — static text.
//   * Methods — strings with placeholders, filled from the arguments.
//
// Keys are "Section.Name"; the sport names use the Core.Runtime.Sport case
// names (`Sport.Soccer`).
//
// Catalogue.Get falls back to the English text, so callers never test
// `string.IsNullOrEmpty(t)` for "no translation yet".
public static class Strings
{
    // ---- Camera -------------------------------------------------------------

    public static string CameraSectionTitle => Get("Camera.SectionTitle", "Cameras on your network");
    /// <summary>
    /// Each property is expression-bodied, so every read calls Get again and returns whatever
    /// Catalogue.Get gives at that moment. A caller that keeps the returned string keeps a
    /// snapshot.
    /// </summary>
    public static string CameraScanning => Get("Camera.Scanning", "scanning...");
    /// <summary>
    /// The Get call spans two source lines, but the English text is one literal, so this key maps
    /// to a single sentence.
    /// </summary>
    public static string CameraNoneFound => Get("Camera.NoneFound",
                                                 "No cameras found - make sure the camera is powered on and on the same network.");

    /// <summary>
    /// These three status words are lowercase fragments with no closing punctuation. That lets them
    /// sit in the second slot of CameraAddressAndStatus instead of standing alone as sentences.
    /// </summary>
    public static string CameraStatusRecording => Get("Camera.StatusRecording", "recording to SD");
    public static string CameraStatusConnected => Get("Camera.StatusConnected", "connected");
    public static string CameraStatusSignInRequired => Get("Camera.StatusSignInRequired", "sign in required");

    /// <summary>
    /// Both values go through the params overload of Get in this order, so {0} is the address and
    /// {1} the status. With the English template, ("host-a", "connected") gives "host-a -
    /// connected". A translation may move the two slots, but it cannot change which value each
    /// number refers to.
    /// </summary>
    public static string CameraAddressAndStatus(string address, string status) => Get(
        "Camera.AddressAndStatus", "{0} - {1}", address, status);

    /// <summary>
    /// Four distinct keys cover the selection marks: both sides, left, right, and one with no side.
    /// None is built from another, so each can be translated as a whole phrase.
    /// </summary>
    public static string CameraSelectedLeftRight => Get("Camera.SelectedLeftRight", "Left + right");
    public static string CameraSelectedLeft => Get("Camera.SelectedLeft", "Left");
    public static string CameraSelectedRight => Get("Camera.SelectedRight", "Right");
    public static string CameraSelected => Get("Camera.Selected", "Selected");

    public static string CameraRecordings => Get("Camera.Recordings", "Recordings");
    public static string CameraUseAsLeft => Get("Camera.UseAsLeft", "Use as left");
    public static string CameraUseAsRight => Get("Camera.UseAsRight", "Use as right");
    /// <summary>
    /// This button has its own key, apart from the left and right actions above, even though their
    /// wording overlaps.
    /// </summary>
    public static string CameraUseLiveStream => Get("Camera.UseLiveStream", "Use live stream");
    public static string CameraSignIn => Get("Camera.SignIn", "Sign in");
    public static string CameraPreview => Get("Camera.Preview", "Preview");
    /// <summary>
    /// The model name is a format argument, not part of the template. Braces or percent signs
    /// inside a model name are printed as they are and are never read as placeholders.
    /// </summary>
    public static string CameraPreviewTitle(string model) => Get("Camera.PreviewTitle",
                                                                  "Live view of {0}", model);
    /// <summary>
    /// This is one of two preview states; CameraPreviewFailed is the other. The retrying mentioned
    /// in the failure text describes the preview code, not anything this accessor does.
    /// </summary>
    public static string CameraPreviewConnecting => Get("Camera.PreviewConnecting",
                                                         "Waiting for the first picture...");
    public static string CameraPreviewFailed => Get("Camera.PreviewFailed",
                                                     "The camera stopped sending pictures. Still trying.");

    /// <summary>
    /// This validation message takes no arguments. The sentence names both ways of choosing camera
    /// input: live stream or recordings.
    /// </summary>
    public static string CameraConnectFirst => Get("Camera.ConnectFirst",
                                                    "Connect a camera and pick its live stream or recordings first");
    public static string CameraInputInvalid => Get("Camera.InputInvalid", "Camera input is invalid.");
    public static string CameraLiveStreamFailed => Get("Camera.LiveStreamFailed",
                                                        "Could not get the camera live stream");
    /// <summary>
    /// The three confirmations differ only in which slot received the live stream. Keeping them as
    /// whole sentences with separate keys lets a translation inflect each one instead of splicing a
    /// side word into one template.
    /// </summary>
    public static string CameraLiveSetLeft => Get("Camera.LiveSetLeft", "Live stream set as left source");
    public static string CameraLiveSetRight => Get("Camera.LiveSetRight", "Live stream set as right source");
    public static string CameraLiveSetInput => Get("Camera.LiveSetInput", "Live stream set as input");

    /// <summary>
    /// This is the title of the sign-in form. The model fills {0}, so a model string "X1" gives
    /// "Sign in to X1".
    /// </summary>
    public static string CameraSignInTitle(string model) => Get("Camera.SignInTitle", "Sign in to {0}", model);
    public static string CameraCredentialsNote => Get("Camera.CredentialsNote",
                                                       "Camera credentials are stored only on this machine.");
    /// <summary>
    /// These are the field labels of the sign-in form. CameraConnect is a key separate from
    /// CameraConnectFirst and CameraConnectedTo, which use the same word in longer sentences.
    /// </summary>
    public static string CameraUsername => Get("Camera.Username", "Username");
    public static string CameraPassword => Get("Camera.Password", "Password");
    public static string CameraConnect => Get("Camera.Connect", "Connect");
    /// <summary>
    /// This accessor returns only the label text. Whether credentials are kept is decided by
    /// whatever reads the checkbox.
    /// </summary>
    public static string CameraRememberOnThisComputer => Get("Camera.RememberOnThisComputer",
                                                              "Remember on this computer");
    public static string CameraForgetThisCamera => Get("Camera.ForgetThisCamera", "Forget this camera");
    /// <summary>
    /// This confirmation pairs with CameraForgetThisCamera but has its own key.
    /// </summary>
    public static string CameraForgotten => Get("Camera.Forgotten", "Saved sign-in removed.");
    /// <summary>
    /// The model argument fills the slot: "X1" gives "Connected to X1".
    /// </summary>
    public static string CameraConnectedTo(string model) => Get("Camera.ConnectedTo", "Connected to {0}", model);

    public static string CameraRecordingsTitle(string model) => Get("Camera.RecordingsTitle",
                                                                    "Recordings on {0}", model);
    /// <summary>
    /// The English text is one literal on the next line. It describes three actions that
    /// CameraSearchVideos, CameraDownloadSelected and CameraImportAsSource label separately.
    /// </summary>
    public static string CameraRecordingsNote => Get("Camera.RecordingsNote",
        "Search the camera's SD card, download clips or import them straight as a source.");
    public static string CameraFrom => Get("Camera.From", "From");
    public static string CameraTo => Get("Camera.To", "To");
    /// <summary>
    /// The pattern arrives as finished text, so this message only shows the pattern it is given. It
    /// does not decide which time formats the From and To fields accept.
    /// </summary>
    public static string CameraEnterTimesAs(string pattern) => Get("Camera.EnterTimesAs",
                                                                    "Enter times as {0}", pattern);
    public static string CameraSearchVideos => Get("Camera.SearchVideos", "Search videos");
    public static string CameraNoRecordings => Get("Camera.NoRecordings",
                                                    "No recordings found in that range.");
    /// <summary>
    /// {1:HH:mm} and {2:HH:mm} keep only the 24-hour clock time of each DateTime and drop the date.
    /// A clip "clip01" from 09:05 to 09:40 reads "clip01 - 09:05-09:40". A clip that runs past
    /// midnight shows an end time earlier than its start.
    /// </summary>
    public static string CameraFileLabel(string name, DateTime start, DateTime end) => Get(
        "Camera.FileLabel", "{0} - {1:HH:mm}-{2:HH:mm}", name, start, end);
    /// <summary>
    /// count is formatted with the default integer format, so 12 gives "Selected: 12". Nothing here
    /// limits its range.
    /// </summary>
    public static string CameraSelectedCount(int count) => Get("Camera.SelectedCount", "Selected: {0}", count);
    /// <summary>
    /// Start and stop recording are two keys, not one toggled label. The button text is chosen by
    /// code that knows the camera's recording state.
    /// </summary>
    public static string CameraStartRecording => Get("Camera.StartRecording", "Start SD recording");
    public static string CameraStopRecording => Get("Camera.StopRecording", "Stop SD recording");
    public static string CameraDownloadSelected => Get("Camera.DownloadSelected", "Download selected");
    public static string CameraSelectRecordingsFirst => Get("Camera.SelectRecordingsFirst",
                                                             "Select recordings first");
    public static string CameraDownloadFolder => Get("Camera.DownloadFolder", "Select download folder");
    public static string CameraDownloading => Get("Camera.Downloading", "Downloading...");
    /// <summary>
    /// done and total are placed as given, with no check that done is at most total. (3, 10) gives
    /// "Downloading 3/10".
    /// </summary>
    public static string CameraDownloadingProgress(int done, int total) => Get(
        "Camera.DownloadingProgress", "Downloading {0}/{1}", done, total);
    /// <summary>
    /// This is the final count after a download batch: 4 gives "Downloaded recordings: 4".
    /// CameraDownloadingProgress is the separate key for the running pair.
    /// </summary>
    public static string CameraDownloaded(int count) => Get("Camera.Downloaded",
                                                             "Downloaded recordings: {0}", count);
    /// <summary>
    /// The cancel label and the cancelled message are separate keys. The other Cancel labels in
    /// this class (update, preset, reset, resource gate) also have their own keys, so each context
    /// can be translated on its own despite identical English.
    /// </summary>
    public static string CameraDownloadCancel => Get("Camera.DownloadCancel", "Cancel");
    public static string CameraDownloadCancelled => Get("Camera.DownloadCancelled", "Download cancelled");
    public static string CameraImportAsSource => Get("Camera.ImportAsSource", "Import as source");
    public static string CameraImportFailed => Get("Camera.ImportFailed",
                                                    "Could not import the selected recordings");
    /// <summary>
    /// ImportedNote and ImportedToast take the same count but read differently. With 3, the English
    /// gives "Selected 3 video files from connected camera." and "Imported recordings as source:
    /// 3".
    /// </summary>
    public static string CameraImportedNote(int count) => Get("Camera.ImportedNote",
                                                               "Selected {0} video files from connected camera.", count);
    public static string CameraImportedToast(int count) => Get("Camera.ImportedToast",
                                                                "Imported recordings as source: {0}", count);

    // ---- Common: small words shared by several pages ------------------------

    public static string ValueNotAvailable => Get("Common.NotAvailable", "n/a");

    // "Something went wrong" keeps an error detail from reading as a crashed app.
    public static string UnexpectedError(string detail) => Get("Common.UnexpectedError",
                                                                 "Something went wrong: {0}", detail);

    /// <summary>
    /// The key is under the Common prefix. Only the key string reaches Catalogue.Get, so where this
    /// property sits in the class does not matter.
    /// </summary>
    public static string LanguageTitle => Get("Common.Language", "Language");

    /// <summary>
    /// This hint is shown next to LanguageTitle and shares its Common prefix. The English names the
    /// application, so a translation of this key carries that name too.
    /// </summary>
    public static string LanguageRestartHint => Get("Common.LanguageRestartHint",
                                                     "Takes effect when you restart Autocam.");

    /// <summary>
    /// names is one string joined before this call. The separators between several accelerator
    /// names are therefore chosen by the caller, not by the translation.
    /// </summary>
    public static string GpuAcceleratorsInstalled(string names) => Get("Common.GpuAcceleratorsInstalled",
                                                                        "GPU acceleration installed: {0}. It is used from the next run.",
                                                                        names);

    /// <summary>
    /// Back, Next, NextStep and Browse use the Shell prefix even though they sit under the Common
    /// heading. The catalogue sees only the key prefix, not the heading.
    /// </summary>
    public static string Back => Get("Shell.Back", "Back");
    public static string Next => Get("Shell.Next", "Next");
    /// <summary>
    /// step is inserted as given. Passing FieldTitle gives "Next: Field marking" in English; in
    /// another language, each part comes from its own key.
    /// </summary>
    public static string NextStep(string step) => Get("Shell.NextStep", "Next: {0}", step);
    public static string Browse => Get("Shell.Browse", "Browse");

    /// <summary>
    /// This is the overflow counter for a shortened file list: 5 gives "+5 more". The plus sign is
    /// literal text outside the placeholder.
    /// </summary>
    public static string MoreFiles(int count) => Get("Shell.MoreFiles", "+{0} more", count);
    /// <summary>
    /// file is inserted as passed, whether it is a full path or a bare name. The template adds no
    /// quotes around it.
    /// </summary>
    public static string DropRejected(string file) => Get("Shell.DropRejected",
                                                           "{0} is not a supported file type here", file);
    /// <summary>
    /// ("a.mp4", 2) gives "Using a.mp4; 2 other file(s) ignored - this field takes one file". The
    /// "(s)" covers singular and plural in English. A language that needs real plural forms still
    /// has only this one key.
    /// </summary>
    public static string DropFirstUsed(string file, int ignored) => Get("Shell.DropFirstUsed",
        "Using {0}; {1} other file(s) ignored - this field takes one file", file, ignored);

    /// <summary>
    /// This has the same English as FramingAuto but its own key, so the two AUTO chips can differ
    /// in translation.
    /// </summary>
    public static string BitrateAutoChip => Get("Shell.BitrateAutoChip", "AUTO");
    /// <summary>
    /// The unit text is kept apart from any number here. OutputBitrateManual and
    /// OutputSummaryBitrate instead put "Mb/s" inside their own templates.
    /// </summary>
    public static string BitrateUnit => Get("Shell.BitrateUnit", "Mb/s");

    /// <summary>
    /// These are the end labels of the zoom-crop control. ZoomCropLabel can take either one as its
    /// caption.
    /// </summary>
    public static string ZoomCropTightest => Get("Shell.ZoomCropTightest", "Tightest");
    public static string ZoomCropWidest => Get("Shell.ZoomCropWidest", "Widest");
    /// <summary>
    /// {1:0.0} rounds the zoom to one decimal: ("Tightest", 2.46) gives "Tightest - 2.5x". The
    /// decimal mark follows the culture used for formatting, so it may appear as a comma.
    /// </summary>
    public static string ZoomCropLabel(string caption, double zoom) => Get("Shell.ZoomCropLabel",
                                                                            "{0} - {1:0.0}x", caption, zoom);

    /// <summary>
    /// This names the file-type filter in pickers; it is not a dialog title.
    /// </summary>
    public static string FilePickerFiles => Get("Shell.FilePickerFiles", "Files");

    /// <summary>
    /// One text serves both states of the reveal toggle, so it names both actions.
    /// </summary>
    public static string RevealPassword => Get("Shell.RevealPassword", "Show or hide");

    // ---- Updates ------------------------------------------------------------

    public static string UpdateLater => Get("Update.Later", "Later");
    /// <summary>
    /// Later, Update now and Download are three separate keys. Which of these buttons appear
    /// together is decided outside this class.
    /// </summary>
    public static string UpdateNow => Get("Update.Now", "Update now");
    public static string UpdateDownload => Get("Update.Download", "Download");
    /// <summary>
    /// The sentence says the link went to the log. This accessor only returns text and writes
    /// nothing.
    /// </summary>
    public static string UpdateOpenLinkFailed => Get("Update.OpenLinkFailed",
                                                      "Could not open the browser. The download link is in the log.");
    public static string UpdateCancel => Get("Update.Cancel", "Cancel");
    /// <summary>
    /// The percent sign is plain text after the slot: 42 gives "42%". The value is not clamped, so
    /// 120 would read "120%".
    /// </summary>
    public static string UpdatePercent(int percent) => Get("Update.Percent", "{0}%", percent);
    public static string UpdateAvailable => Get("Update.Available", "Update available");
    /// <summary>
    /// This is the message only; the blocking happens wherever the text is shown.
    /// </summary>
    public static string UpdateBlockedByRun => Get("Update.BlockedByRun",
                                                    "Finish or stop the current job before updating.");
    /// <summary>
    /// reason goes after the colon as given: "disk full" gives "The last update could not be
    /// installed: disk full".
    /// </summary>
    public static string UpdateFailedLastRun(string reason) => Get("Update.FailedLastRun",
        "The last update could not be installed: {0}", reason);
    /// <summary>
    /// Every argument-free accessor uses this overload. Overload resolution prefers it over the
    /// params form when only a key and text are given. That is why ProcessingEtaAndElapsed and
    /// ProcessingElapsedOnly come back with their {0}/{1} slots still unfilled.
    /// </summary>
    private static string Get(string key, string english)
        => Catalogue.Get(key, english);

    /// <summary>
    /// The arguments of each method accessor arrive boxed in one object array, in the order written
    /// in the call. {0}, {1} and so on refer to positions in that array, so swapping two arguments
    /// in a call swaps which value lands in which slot.
    /// </summary>
    private static string Get(string key, string english, params object[] args)
        => Catalogue.Get(key, english, args);

    // ==== Field marking page ================================================

    public static string FieldTitle => Get("Field.Title", "Field marking");
    /// <summary>
    /// FieldTitle is the short page name and FieldHeading the sentence-style heading. Having both
    /// lets each be translated separately.
    /// </summary>
    public static string FieldHeading => Get("Field.Heading", "Mark the playing field");

    /// <summary>
    /// The order described here must agree with FieldGuideCaptions and with the fixed 10 in
    /// FieldPointCount, FieldMarkAllPoints, FieldAutoMarkDone, OutputFieldMarked and
    /// OutputFieldGateBody. All of them describe the same ten-point sequence.
    /// </summary>
    public static string FieldIntro => Get("Field.Intro",
        "Place ten points - five on each sideline. Start at the closer left corner and go counter-clockwise: along the closer sideline (a point at every quarter) to the right corner, up to the far right corner, then back along the far sideline to finish at the far left corner. Try Auto mark first.");

    /// <summary>
    /// The gesture list is one literal. The gestures themselves are handled elsewhere, so changing
    /// the canvas controls means editing this text by hand.
    /// </summary>
    public static string FieldCanvasHint => Get("Field.CanvasHint",
        "Click to add the next point - hold and drag to move the image - scroll or pinch to zoom - drag a point to adjust it - Undo or right-click removes the last point - double-click resets the view");

    /// <summary>
    /// These are toolbar labels for the marking page, each under its own Field key.
    /// </summary>
    public static string FieldHowTo => Get("Field.HowTo", "How to mark");
    public static string FieldAutoMark => Get("Field.AutoMark", "Auto mark");
    public static string FieldUndo => Get("Field.Undo", "Undo");
    public static string FieldResetPoints => Get("Field.ResetPoints", "Reset points");

    /// <summary>
    /// The denominator 10 is literal text, not an argument: 7 gives "7/10 points". It matches the
    /// ten entries of FieldGuideCaptions, so changing the point count means editing these templates
    /// too.
    /// </summary>
    public static string FieldPointCount(int placed) => Get("Field.PointCount", "{0}/10 points", placed);
    /// <summary>
    /// This uses the same fixed 10 as FieldPointCount: 6 gives "Mark all 10 points (6/10 placed)".
    /// </summary>
    public static string FieldMarkAllPoints(int placed) => Get("Field.MarkAllPoints",
                                                                "Mark all 10 points ({0}/10 placed)", placed);

    /// <summary>
    /// The warning names three features that rely on auto-detection without marking.
    /// OutputFieldGateBody names the same three, so the two texts need to change together.
    /// </summary>
    public static string FieldUnmarkedWarning => Get("Field.UnmarkedWarning",
        "Field not marked - ball detection, camera alignment and zoom will rely on auto-detection");

    public static string FieldAllSet => Get("Field.AllSet", "All set - drag any point to fine-tune.");
    public static string FieldLoadingFrame => Get("Field.LoadingFrame", "Loading the field frame...");
    public static string FieldLookingForField => Get("Field.LookingForField", "Looking for the field...");
    /// <summary>
    /// FieldNoFrame, FieldFrameOpenFailed and FieldFramePrepareFailed are three distinct failure
    /// texts. Which one appears depends on where frame loading stopped, not on anything here.
    /// </summary>
    public static string FieldNoFrame => Get("Field.NoFrame", "Could not read a frame from the selected input");
    public static string FieldFrameOpenFailed => Get("Field.FrameOpenFailed", "Could not open the field frame");
    public static string FieldFramePrepareFailed => Get("Field.FramePrepareFailed",
                                                         "Could not prepare the field frame");
    /// <summary>
    /// This is the failure text of Auto mark; FieldAutoMarkDone is the success text. The success
    /// text states that 10 points were placed, which again ties it to the ten-point sequence.
    /// </summary>
    public static string FieldAutoMarkFailed => Get("Field.AutoMarkFailed",
                                                     "Auto mark could not find the field - mark the points manually");
    public static string FieldAutoMarkDone => Get("Field.AutoMarkDone",
                                                   "Auto mark placed 10 points - check the corners");

    /// <summary>
    /// This is the title of the guide whose intro follows and whose per-step lines are
    /// FieldGuideCaptions.
    /// </summary>
    public static string FieldGuideTitle => Get("Field.GuideTitle", "How to mark the field");
    public static string FieldGuideIntro => Get("Field.GuideIntro",
        "Ten points - five per sideline - always in the same order. Watch the sequence.");

    // One caption per point, in marking order.
    public static IReadOnlyList<string> FieldGuideCaptions =>
    [
        Get("Field.Guide1", "Start at the closer left corner - nearest the camera, on your left."),
        Get("Field.Guide2", "Closer sideline - first quarter."),
        Get("Field.Guide3", "Closer sideline - centre."),
        Get("Field.Guide4", "Closer sideline - third quarter."),
        Get("Field.Guide5", "Closer right corner."),
        Get("Field.Guide6", "Up the right goal line to the far right corner."),
        Get("Field.Guide7", "Far sideline - third quarter."),
        Get("Field.Guide8", "Far sideline - centre."),
        Get("Field.Guide9", "Far sideline - first quarter."),
        Get("Field.Guide10", "Finish at the far left corner.")
    ];

    /// <summary>
    /// This gives the same instruction as the first guide caption in a shorter form. It has its own
    /// key, so the prompt and the caption can be worded differently.
    /// </summary>
    public static string FieldStartPrompt => Get("Field.StartPrompt", "Start at the closer left corner.");

    /// <summary>
    /// This warning applies when a preset's marking is carried over. FieldPresetWrongRig applies
    /// when the marking cannot be reused because the rig differs.
    /// </summary>
    public static string FieldPresetCheck => Get("Field.PresetCheck",
        "This marking came from a preset. Check the points still sit on the lines of this footage - a camera that was moved, re-mounted or re-lensed needs marking again.");

    public static string FieldPresetWrongRig => Get("Field.PresetWrongRig",
        "The preset's marking was made for the other camera rig, which frames the pitch differently, so it cannot be reused. Mark the field on this footage.");

    // ==== Framing page ======================================================

    public static string FramingTitle => Get("Framing.Title", "Framing");

    /// <summary>
    /// Title is the short step name and Heading is the page sentence, each under its own key.
    /// </summary>
    public static string FramingHeading => Get("Framing.Heading", "Frame the shot");

    // The camera moves toward the tighter end as the ball moves away - this
    // sentence tells the user which way to read the two crops.
    public static string FramingIntroVariable => Get("Framing.IntroVariable",
        "The virtual camera renders a 16:9 output between these two crops. Zoom increases as the ball moves away from the camera.");

    /// <summary>
    /// This is one of four intro variants: variable, constant, fixed and unmarked. This class
    /// supplies each text; choosing one happens elsewhere.
    /// </summary>
    public static string FramingIntroConstant => Get("Framing.IntroConstant",
                                                      "The virtual camera renders a 16:9 output at the crop shown. This sport uses a constant zoom level.");

    // These label WHICH crop the user is editing.
    public static string FramingLowest => Get("Framing.Lowest", "Lowest zoom");
    /// <summary>
    /// Lowest and Highest label the two crops described by FramingIntroVariable. The zoom shown for
    /// each comes from FramingRenderedLow and FramingRenderedHigh.
    /// </summary>
    public static string FramingHighest => Get("Framing.Highest", "Highest zoom");

    /// <summary>
    /// This is the intro for the fixed view. FramingFixedZoom labels its single zoom control.
    /// </summary>
    public static string FramingIntroFixed => Get("Framing.IntroFixed",
        "The virtual camera stays on the crop shown for the whole recording. Drag it to point the camera.");
    public static string FramingFixedZoom => Get("Framing.FixedZoom", "Zoom");
    /// <summary>
    /// Constant and fixed both keep one zoom for the whole recording. This note attributes that to
    /// the sport, while FramingIntroFixed attributes it to the chosen crop.
    /// </summary>
    public static string FramingConstantNote => Get("Framing.ConstantNote",
        "Constant zoom for this sport - the whole recording uses this zoom.");

    /// <summary>
    /// The 1.0x in this text is literal wording. It is not computed from any value here.
    /// </summary>
    public static string FramingUnmarkedNote => Get("Framing.UnmarkedNote",
                                                     "The field is not marked, so zoom stays at 1.0x and this setting is not used. Go back and mark the field to set a range.");

    public static string FramingIntroUnmarked => Get("Framing.IntroUnmarked",
                                                      "The virtual camera renders a 16:9 output. Zoom follows the ball only once the field is marked.");
    /// <summary>
    /// The text describes two drag gestures: moving a crop and resizing it by a corner. Like
    /// FieldCanvasHint, it must be edited by hand if the gestures change.
    /// </summary>
    public static string FramingDragHint => Get("Framing.DragHint",
                                                 "Drag a crop to move its preview, or drag a corner to change its zoom.");

    /// <summary>
    /// This is the heading for the preset names Broadcast, Tactical, Custom and Fixed view. Each
    /// name has a matching body line.
    /// </summary>
    public static string FramingPresets => Get("Framing.Presets", "Preset");
    public static string FramingPresetBroadcast => Get("Framing.PresetBroadcast", "Broadcast");
    public static string FramingPresetTactical => Get("Framing.PresetTactical", "Tactical");
    public static string FramingPresetCustom => Get("Framing.PresetCustom", "Custom");

    public static string FramingPresetBroadcastBody => Get("Framing.PresetBroadcastBody",
        "Follows the play like a broadcast camera.");

    public static string FramingPresetTacticalBody => Get("Framing.PresetTacticalBody",
                                                           "Stays wide to keep the formation in view.");
    public static string FramingPresetCustomBody => Get("Framing.PresetCustomBody",
                                                         "Set every framing setting yourself.");

    /// <summary>
    /// Fixed view is declared after Custom here, but declaration order in this class does not set
    /// the order on screen.
    /// </summary>
    public static string FramingPresetFixed => Get("Framing.PresetFixed", "Fixed view");

    public static string FramingPresetFixedBody => Get("Framing.PresetFixedBody",
                                                        "Holds one crop for the whole recording.");
    /// <summary>
    /// {0:0.0} rounds to one decimal before the literal x: 1.96 gives "2.0x".
    /// </summary>
    public static string FramingFactor(double value) => Get("Framing.Factor", "{0:0.0}x", value);
    public static string FramingFov => Get("Framing.Fov", "Horizontal FOV");
    /// <summary>
    /// The value is shown in degrees with one decimal and the literal "deg": 87.04 gives "87.0
    /// deg".
    /// </summary>
    public static string FramingFovValue(double degrees) => Get("Framing.FovValue", "{0:0.0} deg", degrees);
    public static string FramingPitch => Get("Framing.Pitch", "Camera pitch");
    public static string FramingRoll => Get("Framing.Roll", "Camera roll");
    /// <summary>
    /// This has the same English as Shell.BitrateAutoChip but its own key.
    /// </summary>
    public static string FramingAuto => Get("Framing.Auto", "AUTO");

    /// <summary>
    /// This is the section heading above pitch, roll and the tilt toggle.
    /// </summary>
    public static string FramingCameraSection => Get("Framing.CameraSection", "Camera orientation");
    public static string FramingTilt => Get("Framing.Tilt", "Correct for camera tilt");
    public static string FramingTiltBody => Get("Framing.TiltBody", "Auto-levels the horizon before rendering");

    // Puts the Framing settings for this sport and input back to their defaults.
    public static string FramingRestoreDefaults => Get("Framing.RestoreDefaults", "Restore defaults");

    /// <summary>
    /// ("Football", 1.2, 2.5) gives "Defaults for Football on this input: 1.2x - 2.5x." sport is
    /// plain text, so SportName's result fits the first slot.
    /// </summary>
    public static string FramingDefaultsRange(string sport, double low, double high)
        => Get("Framing.DefaultsRange", "Defaults for {0} on this input: {1:0.0}x - {2:0.0}x.", sport, low, high);

    /// <summary>
    /// This is the single-value twin of FramingDefaultsRange: ("Basketball", 1.5) gives "Default
    /// for Basketball on this input: 1.5x." The singular wording needs its own key.
    /// </summary>
    public static string FramingDefaultsSingle(string sport, double low)
        => Get("Framing.DefaultsSingle", "Default for {0} on this input: {1:0.0}x.", sport, low);

    /// <summary>
    /// This confirmation follows FramingRestoreDefaults and has its own key.
    /// </summary>
    public static string FramingDefaultsRestored => Get("Framing.DefaultsRestored", "Framing defaults restored");

    /// <summary>
    /// These three labels sit under the crop previews: one for a single crop, and a low/high pair
    /// for a range. Each rounds to one decimal, so 1.04 shows as "1.0x".
    /// </summary>
    public static string FramingRenderedSingle(double zoom) => Get("Framing.RenderedSingle", "Camera view {0:0.0}x", zoom);
    public static string FramingRenderedLow(double zoom) => Get("Framing.RenderedLow", "Lowest zoom {0:0.0}x", zoom);
    public static string FramingRenderedHigh(double zoom) => Get("Framing.RenderedHigh", "Highest zoom {0:0.0}x", zoom);

    // ==== Licence activation ================================================

    // These words say what the state means rather than naming the enum value.
    public static string LicenceStateActive => Get("Licence.StateActive", "Licence active");
    /// <summary>
    /// Each licence state has its own key. This class has no general text for a state outside these
    /// four.
    /// </summary>
    public static string LicenceStateExpired => Get("Licence.StateExpired", "Licence expired");
    public static string LicenceStateNone => Get("Licence.StateNone", "No licence");
    public static string LicenceStateUnverified => Get("Licence.StateUnverified", "Could not verify licence");

    /// <summary>
    /// minutes fills the number before the hyphen: 10 gives "10-minute processing limit".
    /// </summary>
    public static string LicenceLimitLine(int minutes) => Get("Licence.LimitLine",
                                                               "{0}-minute processing limit", minutes);

    /// <summary>
    /// This is the longer form of the same limit. It takes the same minutes value as
    /// LicenceLimitLine and ProcessingDoneLimited.
    /// </summary>
    public static string LicenceLimitNote(int minutes) => Get("Licence.LimitNote",
        "Without an active licence, processing is limited to the first {0} minutes of video.", minutes);

    public static string LicenceRowLicence => Get("Licence.RowLicence", "Licence");
    public static string LicenceRowStatus => Get("Licence.RowStatus", "Status");
    /// <summary>
    /// These are row labels of the licence table. Machine ID is only a label and carries no
    /// identifier.
    /// </summary>
    public static string LicenceRowMachineId => Get("Licence.RowMachineId", "Machine ID");

    public static string LicenceKeyLabel => Get("Licence.KeyLabel", "Licence key");
    /// <summary>
    /// These are button and link labels. The link text names an external service by name, and a
    /// translation keeps that name.
    /// </summary>
    public static string LicenceActivate => Get("Licence.Activate", "Activate licence");
    public static string LicenceBuy => Get("Licence.Buy", "Buy a licence");
    public static string LicenceManageLink => Get("Licence.ManageLink", "Manage your licences on Userbase");

    /// <summary>
    /// In the custom format dd/MM/yyyy, the slash stands for the culture's date separator, so the
    /// output may show a dot or dash instead. Day still comes before month whatever the culture.
    /// </summary>
    public static string LicenceExpiresOn(DateTime end) => Get("Licence.ExpiresOn",
        "Active - expires on {0:dd/MM/yyyy}", end);
    /// <summary>
    /// This uses the same date format as LicenceExpiresOn, without the Active prefix.
    /// </summary>
    public static string LicenceExpiredOn(DateTime end) => Get("Licence.ExpiredOn", "Expired on {0:dd/MM/yyyy}", end);

    public static string LicenceActivated => Get("Licence.Activated", "Licence activated");

    /// <summary>
    /// message is appended after the colon exactly as passed.
    /// </summary>
    public static string LicenceActivationFailed(string message)
        => Get("Licence.ActivationFailed", "Activation failed: {0}", message);

    // ==== Output ============================================================
    //
    // Destination, encoding options and the summary card shown before the
    // job starts.
    public static string OutputTitle => Get("Output.Title", "Output");
    /// <summary>
    /// Title and Heading share the English word Output but keep separate keys.
    /// </summary>
    public static string OutputHeading => Get("Output.Heading", "Output");

    public static string OutputSubtitle => Get("Output.Subtitle",
                                                "Choose where the finished video goes, check the plan, then start.");

    public static string OutputDestination => Get("Output.Destination", "Destination");
    /// <summary>
    /// These are the two destination modes. OutputSaveAs and the save prompts apply to the file
    /// mode; OutputServiceUrl and the stream key apply to the stream mode.
    /// </summary>
    public static string OutputSaveToFile => Get("Output.SaveToFile", "Save to file");
    public static string OutputLiveStream => Get("Output.LiveStream", "Live stream");
    public static string OutputSaveAs => Get("Output.SaveAs", "Save as");
    public static string OutputChooseTarget => Get("Output.ChooseTarget",
                                                    "Choose where to save the finished video");
    /// <summary>
    /// This is the title of the save dialog. OutputChooseTarget is the separate prompt shown on the
    /// page.
    /// </summary>
    public static string OutputSaveDialog => Get("Output.SaveDialog", "Save the finished video");

    /// <summary>
    /// This is the error for a missing file target. OutputServiceUrlError is its counterpart for a
    /// missing stream URL.
    /// </summary>
    public static string OutputChooseTargetError => Get("Output.ChooseTargetError",
                                                         "Choose where to save the video");
    public static string OutputServiceUrl => Get("Output.ServiceUrl", "Service URL");
    public static string OutputServiceUrlError => Get("Output.ServiceUrlError", "Enter the service URL");

    // Lists the supported schemes.
    public static string OutputServiceUrlSchemeError => Get("Output.ServiceUrlSchemeError",
        "The service URL must start with rtmp://, rtmps://, rtsp://, rtsps://, srt://, udp://, tcp://, http:// or https://");
    /// <summary>
    /// The paste confirmations for the URL and for the stream key share wording but not keys.
    /// </summary>
    public static string OutputServiceUrlPasted => Get("Output.ServiceUrlPasted",
                                                        "Service URL pasted from clipboard");
    /// <summary>
    /// The template wraps folder in single quotes and reason in parentheses. ("Videos", "access
    /// denied") gives "Cannot write to the folder 'Videos' (access denied). Choose another location
    /// for the video."
    /// </summary>
    public static string OutputFolderUnwritable(string folder, string reason) => Get(
        "Output.FolderUnwritable",
        "Cannot write to the folder '{0}' ({1}). Choose another location for the video.", folder, reason);
    /// <summary>
    /// The label marks the key as optional. The hint that follows describes how the key is handled,
    /// which this accessor does not do itself.
    /// </summary>
    public static string OutputStreamKey => Get("Output.StreamKey", "Stream key - optional");
    public static string OutputStreamKeyPasted => Get("Output.StreamKeyPasted", "Stream key pasted from clipboard");

    public static string OutputStreamKeyHint => Get("Output.StreamKeyHint",
        "The key is appended to the URL, masked here, and always censored in the logs.");

    /// <summary>
    /// The pixel sizes are part of the translatable text. These accessors return labels only and
    /// carry no width or height value.
    /// </summary>
    public static string OutputResolution => Get("Output.Resolution", "Resolution");
    public static string OutputResolutionHd => Get("Output.ResolutionHd", "1280x720 (HD)");
    public static string OutputResolutionFullHd => Get("Output.ResolutionFullHd", "1920x1080 (Full HD)");
    public static string OutputResolutionQhd => Get("Output.ResolutionQhd", "2560x1440 (QHD)");
    public static string OutputResolution4K => Get("Output.Resolution4K", "3840x2160 (4K)");

    public static string OutputBitrate => Get("Output.Bitrate", "Bitrate");
    /// <summary>
    /// This is the automatic bitrate option; OutputBitrateManual is the manual one and embeds the
    /// current value.
    /// </summary>
    public static string OutputBitrateAuto => Get("Output.BitrateAuto", "Auto - follows the output resolution");

    /// <summary>
    /// 12 gives "Manual - 12.0 Mb/s"; the one-decimal format keeps a whole number from showing as a
    /// bare integer.
    /// </summary>
    public static string OutputBitrateManual(double megabits) =>
        Get("Output.BitrateManual", "Manual - {0:0.0} Mb/s", megabits);

    public static string OutputEncoder => Get("Output.Encoder", "Encoder");
    /// <summary>
    /// This is label wording for the automatic encoder choice. The encoder is not selected here.
    /// </summary>
    public static string OutputEncoderAuto => Get("Output.EncoderAuto", "Auto (hardware if available)");

    public static string OutputLogo => Get("Output.Logo", "Logo overlay - optional");
    /// <summary>
    /// The placeholder names two image types as text. The dialog titled by OutputLogoDialog takes
    /// nothing from it.
    /// </summary>
    public static string OutputLogoPlaceholder => Get("Output.LogoPlaceholder", "Club badge - png, jpg");
    public static string OutputLogoDialog => Get("Output.LogoDialog", "Select a logo image");

    public static string OutputMuteAudio => Get("Output.MuteAudio", "Mute audio");
    public static string OutputMuteAudioBody => Get("Output.MuteAudioBody", "Drop the audio track from the output");

    /// <summary>
    /// These are labels for the summary card rows; the matching values come from the methods that
    /// follow.
    /// </summary>
    public static string OutputSummary => Get("Output.Summary", "Summary");
    public static string OutputSummaryRigSport => Get("Output.SummaryRigSport", "Rig - Sport");
    public static string OutputSummarySource => Get("Output.SummarySource", "Source");
    public static string OutputSummaryField => Get("Output.SummaryField", "Field");
    public static string OutputSummaryFraming => Get("Output.SummaryFraming", "Framing");
    public static string OutputSummaryOutput => Get("Output.SummaryOutput", "Output");

    /// <summary>
    /// The three parts arrive already formatted. ("1920x1080 (Full HD)", "Auto", "Auto (8.0 Mb/s)")
    /// gives "1920x1080 (Full HD) - Auto - Auto (8.0 Mb/s)".
    /// </summary>
    public static string OutputSummaryOutputValue(string resolution, string encoder, string bitrate)
        => Get("Output.SummaryOutputValue", "{0} - {1} - {2}", resolution, encoder, bitrate);

    /// <summary>
    /// This is a short Auto for summary values, separate from the longer OutputEncoderAuto and
    /// OutputBitrateAuto.
    /// </summary>
    public static string OutputSummaryAuto => Get("Output.SummaryAuto", "Auto");

    /// <summary>
    /// For the bitrate in the summary, the auto form wraps the rate in "Auto (...)" and the manual
    /// form shows the rate alone. 8 gives "Auto (8.0 Mb/s)" or "8.0 Mb/s".
    /// </summary>
    public static string OutputSummaryBitrateAuto(double megabits)
        => Get("Output.SummaryBitrateAuto", "Auto ({0:0.0} Mb/s)", megabits);

    public static string OutputSummaryBitrate(double megabits)
        => Get("Output.SummaryBitrate", "{0:0.0} Mb/s", megabits);

    /// <summary>
    /// Size values come as formatted strings. The templates only add the ~ that marks them as
    /// estimates: "1.4 GB" gives "~1.4 GB".
    /// </summary>
    public static string OutputSummarySize => Get("Output.SummarySize", "Est. size");

    public static string OutputSummarySizeValue(string size) => Get("Output.SummarySizeValue", "~{0}", size);

    // Free space is appended only when it is known; the estimate alone is
    // shown otherwise.
    public static string OutputSummarySizeWithFree(string size, string free)
        => Get("Output.SummarySizeWithFree", "~{0} ({1} available)", size, free);

    /// <summary>
    /// These per-hour forms, with and without free space, mirror the two total-size forms above.
    /// "1.4 GB" gives "~1.4 GB / hour".
    /// </summary>
    public static string OutputSummarySizeRate(string size) => Get("Output.SummarySizeRate", "~{0} / hour", size);

    public static string OutputSummarySizeRateWithFree(string size, string free)
        => Get("Output.SummarySizeRateWithFree", "~{0} / hour ({1} available)", size, free);

    /// <summary>
    /// The RAM row shows either the value alone or the value with the machine's total.
    /// </summary>
    public static string OutputSummaryRam => Get("Output.SummaryRam", "Est. RAM");

    public static string OutputSummaryRamValue(string size) => Get("Output.SummaryRamValue", "~{0}", size);

    /// <summary>
    /// ("6 GB", "16 GB") gives "~6 GB of 16 GB total".
    /// </summary>
    public static string OutputSummaryRamWithTotal(string size, string total)
        => Get("Output.SummaryRamWithTotal", "~{0} of {1} total", size, total);

    /// <summary>
    /// These rig names are for the summary. They differ in wording and keys from SetupRigStitch and
    /// SetupRigSingle.
    /// </summary>
    public static string OutputRigStitch => Get("Output.RigStitch", "Two cameras (stitch)");
    public static string OutputRigSingle => Get("Output.RigSingle", "Single camera");
    /// <summary>
    /// ("Single camera", "Football") gives "Single camera - Football".
    /// </summary>
    public static string OutputRigAndSport(string rig, string sport) => Get("Output.RigAndSport", "{0} - {1}", rig, sport);
    /// <summary>
    /// This is the fallback text for an unset summary value.
    /// </summary>
    public static string OutputNotSelected => Get("Output.NotSelected", "Not selected");

    /// <summary>
    /// These are per-side counts for stitch sources: (3, 2) gives "3 left + 2 right".
    /// </summary>
    public static string OutputSourceSides(int left, int right) => Get("Output.SourceSides",
                                                                        "{0} left + {1} right", left, right);

    /// <summary>
    /// This shows the first file name followed by the number of others: ("match.mp4", 4) gives
    /// "match.mp4 +4". others is not checked, so 0 would read "match.mp4 +0".
    /// </summary>
    public static string OutputSourceMore(string first, int others) => Get("Output.SourceMore",
                                                                            "{0} +{1}", first, others);

    /// <summary>
    /// This uses another fixed 10: 8 gives "8/10 points marked".
    /// </summary>
    public static string OutputFieldMarked(int marked) => Get("Output.FieldMarked",
                                                               "{0}/10 points marked", marked);

    /// <summary>
    /// There are four zoom summary forms: defaults, a range, a constant and a fixed view. Every
    /// numeric form rounds to one decimal.
    /// </summary>
    public static string OutputZoomDefaults => Get("Output.ZoomDefaults", "Defaults for this input");
    /// <summary>
    /// (1.2, 2.5) gives "1.2x - 2.5x".
    /// </summary>
    public static string OutputZoomRange(double low, double high) => Get("Output.ZoomRange", "{0:0.0}x - {1:0.0}x", low, high);
    public static string OutputZoomConstant(double low) => Get("Output.ZoomConstant", "{0:0.0}x constant", low);
    public static string OutputZoomFixed(double zoom) => Get("Output.ZoomFixed", "{0:0.0}x fixed view", zoom);

    /// <summary>
    /// range is already-formatted text. OutputZoomTiltCorrected(OutputZoomRange(1.2, 2.5)) gives
    /// "1.2x - 2.5x - tilt corrected".
    /// </summary>
    public static string OutputZoomTiltCorrected(string range) => Get(
                                                                       "Output.ZoomTiltCorrected",
                                                                       "{0} - tilt corrected",
                                                                       range);

    /// <summary>
    /// Edit, Start processing and Save changes are separate keys. Save changes uses wording
    /// different from the preset Save buttons.
    /// </summary>
    public static string OutputEdit => Get("Output.Edit", "Edit");
    public static string OutputStart => Get("Output.Start", "Start processing");
    public static string OutputSaveChanges => Get("Output.SaveChanges", "Save changes");

    // ---- Preset actions -----------------------------------------------------

    public static string OutputSavePreset => Get("Output.SavePreset", "Save preset...");
    /// <summary>
    /// The button text ends with an ellipsis, and the dialog it opens has its own title key.
    /// </summary>
    public static string OutputSavePresetDialog => Get("Output.SavePresetDialog", "Save preset");
    public static string OutputPresetSaved => Get("Output.PresetSaved", "Preset saved");
    /// <summary>
    /// detail goes after the colon as passed. Preset.SaveFailed is a different key and template for
    /// the same kind of failure.
    /// </summary>
    public static string OutputPresetSaveFailed(string detail) => Get(
        "Output.PresetSaveFailed", "Preset save failed: {0}", detail);
    /// <summary>
    /// This is a short reminder for loaded presets. FieldPresetCheck is the fuller version on the
    /// field page.
    /// </summary>
    public static string OutputCheckFieldMarking => Get("Output.CheckFieldMarking",
        "Check the preset's field marking against this footage before starting");

    // The buttons are Proceed / Go to field marking.
    public static string OutputFieldGateTitle => Get("Output.FieldGateTitle",
                                                      "Warning - mark the playing field");

    /// <summary>
    /// marked fills the count inside the parentheses: 4 gives "(4/10 points)" within the sentence.
    /// The denominator is again fixed at 10.
    /// </summary>
    public static string OutputFieldGateBody(int marked) => Get("Output.FieldGateBody",
        "The playing field should be marked ({0}/10 points). This may affect ball detection, camera alignment and adaptive zoom and could lead to suboptimal tracking. Are you sure you want to proceed?", marked);
    /// <summary>
    /// These two answers have keys of their own, separate from the resource gate's Cancel.
    /// </summary>
    public static string OutputFieldGateProceed => Get("Output.FieldGateProceed", "Proceed");
    public static string OutputFieldGateGoBack => Get("Output.FieldGateGoBack", "Go to field marking");

    // Both warnings end by asking whether to proceed, so only the two answers
    // are offered.
    public static string OutputResourceGateTitle => Get("Output.ResourceGateTitle",
                                                         "Warning - not enough memory or storage");
    /// <summary>
    /// needed and total are formatted sizes. ("24 GB", "16 GB") gives "This job needs about 24 GB
    /// of memory, but this computer has 16 GB. ..."
    /// </summary>
    public static string OutputRamGateLine(string needed, string total) => Get("Output.RamGateLine",
        "This job needs about {0} of memory, but this computer has {1}. Processing will slow down a lot and may fail.", needed, total);
    /// <summary>
    /// This is the disk counterpart of OutputRamGateLine; its second value is the free space at the
    /// destination.
    /// </summary>
    public static string OutputDiskGateLine(string needed, string free) => Get("Output.DiskGateLine",
        "The output file needs about {0}, but only {1} is free at the destination. Processing will fail when the disk fills up. Free up space or choose another location.", needed, free);
    /// <summary>
    /// The question and its Cancel answer are separate keys from the field gate's Proceed and Go to
    /// field marking.
    /// </summary>
    public static string OutputResourceGateQuestion => Get("Output.ResourceGateQuestion",
                                                            "Are you sure you want to proceed?");
    public static string OutputResourceGateCancel => Get("Output.ResourceGateCancel", "Cancel");

    // ==== Presets ===========================================================
    //
    // A preset is a whole-setup snapshot: everything but the Source step.

    public static string PresetChooseTitle => Get("Preset.ChooseTitle", "Presets");

    public static string PresetChooseSubtitle => Get("Preset.ChooseSubtitle",
        "A preset restores everything but the Source step, including the field marking - which you will be asked to check against the input you pick.");

    public static string PresetSearchPlaceholder => Get("Preset.SearchPlaceholder", "Search presets");

    /// <summary>
    /// This is the empty-list text. PresetNoMatches covers the case where presets exist but the
    /// search excludes all of them.
    /// </summary>
    public static string PresetNone => Get("Preset.None",
        "No presets saved yet. Save one from the Output step when you are happy with a setup.");

    /// <summary>
    /// The escaped quotes put literal double quotes around the query: abc gives No preset matches
    /// "abc".
    /// </summary>
    public static string PresetNoMatches(string query) => Get("Preset.NoMatches",
                                                               "No preset matches \"{0}\".", query);

    // The date is formatted in the current culture's short date and time.
    public static string PresetSaved(DateTime saved) => Get("Preset.Saved", "saved {0}", saved.ToString("g"));

    /// <summary>
    /// Rename has its own Save and Cancel keys, separate from the save sheet's PresetSaveConfirm
    /// and PresetSaveCancel.
    /// </summary>
    public static string PresetRename => Get("Preset.Rename", "Rename");
    public static string PresetRenameSave => Get("Preset.RenameSave", "Save");
    public static string PresetRenameCancel => Get("Preset.RenameCancel", "Cancel");
    /// <summary>
    /// The name is quoted in the text. The message carries no reason for the failure.
    /// </summary>
    public static string PresetRenameFailed(string name) => Get("Preset.RenameFailed",
                                                                 "Could not rename \"{0}\".", name);

    public static string PresetDelete => Get("Preset.Delete", "Delete");

    /// <summary>
    /// This is the delete question; PresetDeleteConfirm and PresetDeleteKeep are its two answers.
    /// </summary>
    public static string PresetDeleteQuestion => Get("Preset.DeleteQuestion", "Delete this preset?");
    public static string PresetDeleteConfirm => Get("Preset.DeleteConfirm", "Delete");
    public static string PresetDeleteKeep => Get("Preset.DeleteKeep", "Keep");
    /// <summary>
    /// This mirrors PresetRenameFailed: the preset name is quoted and no reason is given.
    /// </summary>
    public static string PresetDeleteFailed(string name) => Get("Preset.DeleteFailed",
                                                                 "Could not delete \"{0}\".", name);

    /// <summary>
    /// The Import and Export labels both end with an ellipsis and each names a file operation.
    /// </summary>
    public static string PresetImport => Get("Preset.Import", "Import from file...");

    // ---- Save sheet ----------------------------------------------------------

    public static string PresetSaveTitle => Get("Preset.SaveTitle", "Save preset");

    public static string PresetSaveSubtitle => Get("Preset.SaveSubtitle",
        "Saved presets live with AutoCam and appear on the Setup step. Your footage is never stored.");

    public static string PresetNamePlaceholder => Get("Preset.NamePlaceholder", "Preset name");
    public static string PresetSaveConfirm => Get("Preset.SaveConfirm", "Save");
    public static string PresetSaveCancel => Get("Preset.SaveCancel", "Cancel");
    /// <summary>
    /// "Evening" gives "Evening" already exists. Replace it?, with the quotes in the output.
    /// PresetOverwriteConfirm labels the Replace answer.
    /// </summary>
    public static string PresetOverwriteQuestion(string name) => Get("Preset.OverwriteQuestion",
                                                                      "\"{0}\" already exists. Replace it?", name);
    public static string PresetOverwriteConfirm => Get("Preset.OverwriteConfirm", "Replace");

    /// <summary>
    /// This is shown for an unusable name. The checks that decide that are outside this class.
    /// </summary>
    public static string PresetNameInvalid => Get("Preset.NameInvalid", "Give the preset a name.");
    /// <summary>
    /// This differs from OutputPresetSaveFailed in both key and wording, though both report a
    /// failed save.
    /// </summary>
    public static string PresetSaveFailed(string detail) => Get("Preset.SaveFailed",
                                                                 "Could not save the preset: {0}", detail);
    /// <summary>
    /// The preset name is quoted in the toast: Evening gives Saved preset "Evening".
    /// </summary>
    public static string PresetSavedToast(string name) => Get("Preset.SavedToast",
                                                               "Saved preset \"{0}\"", name);

    public static string PresetExport => Get("Preset.Export", "Export to file...");

    /// <summary>
    /// keys is one joined list of setting names, inserted after the colon as given.
    /// </summary>
    public static string PresetAdvancedLoaded(string keys) => Get("Preset.AdvancedLoaded",
        "This preset also sets advanced settings: {0}", keys);

    // Spelled out rather than a "+7 more" chip per category: the user's question
    // is "what might this quietly do" and the answer is this one list.
    public static string PresetAdvancedSaveQuestion => Get("Preset.AdvancedSaveQuestion",
        "This setup also carries advanced settings that have no control in the app. Keep the ones to save with the preset:");

    // ==== Processing (Job status page + Review sheet + Queue) ==============

    public static string ProcessingJobTitle => Get("Processing.JobTitle", "Processing");

    // Detail lines
    public static string ProcessingStatusStarting => Get("Processing.StatusStarting", "Starting");
    /// <summary>
    /// Seven status words are here, plus ProcessingStatusPaused further down. The stage band uses
    /// three other words under separate keys.
    /// </summary>
    public static string ProcessingStatusProcessing => Get("Processing.StatusProcessing", "Processing");
    public static string ProcessingStatusFinishing => Get("Processing.StatusFinishing", "Finishing");
    public static string ProcessingStatusStopping => Get("Processing.StatusStopping", "Stopping");
    public static string ProcessingStatusFinished => Get("Processing.StatusFinished", "Finished");
    public static string ProcessingStatusStopped => Get("Processing.StatusStopped", "Stopped");
    public static string ProcessingStatusFailed => Get("Processing.StatusFailed", "Failed");

    // Stage band, left to right - always all three.
    public static string ProcessingStageInitialising => Get("Processing.StageInitialising", "Initialising");
    /// <summary>
    /// Stage names are keys distinct from the status words, even where the English matches, as with
    /// Processing.
    /// </summary>
    public static string ProcessingStageProcessing => Get("Processing.StageProcessing", "Processing");
    public static string ProcessingStageFinalising => Get("Processing.StageFinalising", "Finalising");

    // Format templates: the caller fills in the durations.
    public static string ProcessingEtaAndElapsed => Get("Processing.EtaAndElapsed", "ETA {0} - elapsed {1}");
    /// <summary>
    /// Like ProcessingEtaAndElapsed, this is a property whose text keeps its {0} slot. It goes
    /// through the two-argument Get, so no formatting happens here.
    /// </summary>
    public static string ProcessingElapsedOnly => Get("Processing.ElapsedOnly", "elapsed {0}");

    // Table labels
    public static string ProcessingStatSpeed => Get("Processing.StatSpeed", "Speed");
    public static string ProcessingStatFps => Get("Processing.StatFps", "FPS");
    public static string ProcessingStatPerFrame => Get("Processing.StatPerFrame", "Per frame");
    public static string ProcessingStatFrames => Get("Processing.StatFrames", "Frames");
    public static string ProcessingStatDropped => Get("Processing.StatDropped", "Dropped");
    public static string ProcessingStatOutputSize => Get("Processing.StatOutputSize", "Output size");

    // Tooltip on a "0.8x realtime" whose colour means a live run is behind.
    public static string ProcessingSpeedBehindTip => Get("Processing.SpeedBehindTip",
        "This live run is falling behind real time, so the output will lag the source.");

    public static string ProcessingLogLabel => Get("Processing.LogLabel", "Log");
    /// <summary>
    /// Saving the log uses four keys: button, dialog title, success text and failure text.
    /// </summary>
    public static string ProcessingSaveLog => Get("Processing.SaveLog", "Save log");
    public static string ProcessingSaveLogDialog => Get("Processing.SaveLogDialog", "Save log file");
    public static string ProcessingLogSaved => Get("Processing.LogSaved", "Log saved");
    public static string ProcessingLogSaveFailed => Get("Processing.LogSaveFailed",
                                                         "The log could not be saved");

    // Units placed by the caller.
    public static string ProcessingUnitMilliseconds => Get("Processing.UnitMilliseconds", "ms");
    /// <summary>
    /// It starts with x and no leading space, so placed right after a number it reads "1.2x
    /// realtime".
    /// </summary>
    public static string ProcessingUnitRealtime => Get("Processing.UnitRealtime", "x realtime");
    /// <summary>
    /// GB and MB are separate keys. ProcessingSizeWithUnit joins a size and either unit with a
    /// space.
    /// </summary>
    public static string ProcessingUnitGigabytes => Get("Processing.UnitGigabytes", "GB");

    public static string ProcessingUnitMegabytes => Get("Processing.UnitMegabytes", "MB");

    /// <summary>
    /// Stop, ProcessingStopQuestion, ProcessingStopJob and ProcessingKeepGoing form one
    /// confirmation set, each under its own key.
    /// </summary>
    public static string ProcessingStop => Get("Processing.Stop", "Stop");

    // Pause and resume share one slot.
    public static string ProcessingPause => Get("Processing.Pause", "Pause");
    /// <summary>
    /// ProcessingStatusPaused is the status word for the paused state. It sits apart from the other
    /// status words above.
    /// </summary>
    public static string ProcessingResume => Get("Processing.Resume", "Resume");
    public static string ProcessingStatusPaused => Get("Processing.StatusPaused", "Paused");

    /// <summary>
    /// The text states that the partial file is kept. ProcessingCloseQuestion repeats that for
    /// quitting.
    /// </summary>
    public static string ProcessingStopQuestion => Get("Processing.StopQuestion",
        "Stop this processing? The partial output file is kept.");

    public static string ProcessingStopJob => Get("Processing.StopJob", "Stop job");
    public static string ProcessingKeepGoing => Get("Processing.KeepGoing", "Keep going");

    public static string ProcessingCloseQuestion => Get("Processing.CloseQuestion",
        "A job is still running. Stop it and quit? The partial output file is kept.");

    /// <summary>
    /// These are the answers and title of the quit confirmation. The title names the application.
    /// </summary>
    public static string ProcessingStopAndQuit => Get("Processing.StopAndQuit", "Stop and quit");
    public static string ProcessingKeepProcessing => Get("Processing.KeepProcessing", "Keep processing");
    public static string ProcessingQuitTitle => Get("Processing.QuitTitle", "Quit Autocam");

    // Review sheet
    public static string ProcessingDoneSucceeded => Get("Processing.DoneSucceeded", "Processing finished");

    // Unlicensed input longer than the free limit.
    public static string ProcessingDoneLimited(int minutes) => Get("Processing.DoneLimited",
                                                                    "Stopped at the {0}-minute limit", minutes);

    /// <summary>
    /// These are two reasons for a limited run: no licence, or a licence that could not be checked.
    /// Both pair with ProcessingDoneLimited.
    /// </summary>
    public static string ProcessingLimitedUnlicensed => Get("Processing.LimitedUnlicensed",
                                                             "A licence is required to process the full video.");

    public static string ProcessingLimitedUnverified => Get("Processing.LimitedUnverified",
                                                             "Could not verify your licence. Connect to the internet to process the full video.");

    /// <summary>
    /// This key is spelled Canceled with one l, while other keys here use Cancelled. Keys are
    /// passed as exact strings, so each spelling must stay as written.
    /// </summary>
    public static string ProcessingDoneCanceled => Get("Processing.DoneCanceled", "Processing stopped");
    public static string ProcessingDoneFailed => Get("Processing.DoneFailed", "Processing failed");

    /// <summary>
    /// These are actions on the finished output. ProcessingOpenFailed and ProcessingRevealFailed
    /// are their failure texts.
    /// </summary>
    public static string ProcessingOpenVideo => Get("Processing.OpenVideo", "Open video");
    public static string ProcessingShowInFolder => Get("Processing.ShowInFolder", "Show in folder");
    public static string ProcessingSetUpAnother => Get("Processing.SetUpAnother", "Set up another");

    public static string ProcessingOpenFailed => Get("Processing.OpenFailed",
                                                     "The output file could not be opened.");

    public static string ProcessingRevealFailed => Get("Processing.RevealFailed",
                                                        "The output file could not be found.");

    /// <summary>
    /// This is generic failure text with no slot for detail.
    /// </summary>
    public static string ProcessingFailedFallback => Get("Processing.FailedFallback",
                                                          "Autocam processing failed.");

    /// <summary>
    /// This gives whole-sentence advice for memory failures and has no slot for detail.
    /// </summary>
    public static string ProcessingOutOfMemory => Get("Processing.OutOfMemory",
                                                       "The computer ran out of GPU or system memory. Close other applications or restart the machine and try again.");

    /// <summary>
    /// ("1.4", ProcessingUnitGigabytes) gives "1.4 GB" in English. The number arrives as a string,
    /// so its precision is set before the call.
    /// </summary>
    public static string ProcessingSizeWithUnit(string size, string unit)
        => Get("Processing.SizeWithUnit", "{0} {1}", size, unit);

    /// <summary>
    /// elapsed is already formatted: "1:02:30" gives "finished in 1:02:30".
    /// </summary>
    public static string ProcessingFinishedIn(string elapsed) => Get("Processing.FinishedIn",
                                                                      "finished in {0}", elapsed);

    /// <summary>
    /// All three values are formatted strings: ("1.2", "36.0", "27.8") gives "1.2x realtime - 36.0
    /// fps - 27.8 ms/frame".
    /// </summary>
    public static string ProcessingSpeedSummary(string realtime, string fps, string milliseconds)
        => Get("Processing.SpeedSummary", "{0}x realtime - {1} fps - {2} ms/frame", realtime, fps, milliseconds);

    /// <summary>
    /// This is the same summary without the realtime ratio: ("36.0", "27.8") gives "36.0 fps - 27.8
    /// ms/frame".
    /// </summary>
    public static string ProcessingSpeedSummaryNoSource(string fps, string milliseconds)
        => Get("Processing.SpeedSummaryNoSource", "{0} fps - {1} ms/frame", fps, milliseconds);

    /// <summary>
    /// percent is a string, so any rounding happens before the call: "42" gives "stopped at 42%".
    /// </summary>
    public static string ProcessingStoppedAt(string percent) => Get("Processing.StoppedAt",
                                                                     "stopped at {0}%", percent);

    public static string ProcessingPartialKept => Get("Processing.PartialKept", "partial file kept");
    /// <summary>
    /// elapsed is passed as text: "0:12:05" gives "stopped after 0:12:05".
    /// </summary>
    public static string ProcessingStoppedAfter(string elapsed) => Get("Processing.StoppedAfter",
                                                                        "stopped after {0}", elapsed);

    // Queue panel
    public static string QueueNowProcessing => Get("Queue.NowProcessing", "Now processing");
    /// <summary>
    /// These are queue panel headings, under keys separate from the Processing section.
    /// </summary>
    public static string QueueUpNext => Get("Queue.UpNext", "Up next");

    /// <summary>
    /// The \n is a line break inside the string, so the text takes two lines wherever line breaks
    /// are honoured.
    /// </summary>
    public static string QueueEmpty => Get("Queue.Empty",
        "Queue is empty.\nFinished jobs start the next one automatically.");

    public static string QueueIdle => Get("Queue.Idle", "Nothing is processing.");
    public static string QueueSetUpAnother => Get("Queue.SetUpAnother", "Set up another processing");
    public static string QueueMoveUp => Get("Queue.MoveUp", "Move up");
    public static string QueueMoveDown => Get("Queue.MoveDown", "Move down");
    public static string QueueRemove => Get("Queue.Remove", "Remove from queue");
    /// <summary>
    /// This name stands in for a file name on a queued job that has no footage.
    /// </summary>
    public static string QueueJobUnnamed => Get("Queue.JobUnnamed", "No footage chosen");

    // Full path for a card (the basename alone is "capture.mp4" for every camera user).
    public static string QueueTipSource(string path) => Get("Queue.TipSource", "Source: {0}", path);

    // Stitch jobs add left/right; single-file jobs keep only the one line above.
    public static string QueueTipLeft(string path) => Get("Queue.TipLeft", "Left: {0}", path);
    /// <summary>
    /// The Right and Output lines follow the Source line's "Label: path" pattern, each under its
    /// own key.
    /// </summary>
    public static string QueueTipRight(string path) => Get("Queue.TipRight", "Right: {0}", path);
    public static string QueueTipOutput(string path) => Get("Queue.TipOutput", "Output: {0}", path);

    // Short source token in the detail line.
    public static string QueueSourceFile => Get("Queue.SourceFile", "file");
    /// <summary>
    /// These are two of the three source tokens: file, stream and stitch. QueueJobDetail takes one
    /// as its last value.
    /// </summary>
    public static string QueueSourceStream => Get("Queue.SourceStream", "stream");
    public static string QueueSourceStitch => Get("Queue.SourceStitch", "stitch");

    /// <summary>
    /// height is an int with the literal p after it: ("Football", 1080, "stitch") gives "Football -
    /// 1080p - stitch".
    /// </summary>
    public static string QueueJobDetail(string sport, int height, string source)
        => Get("Queue.JobDetail", "{0} - {1}p - {2}", sport, height, source);

    public static string QueueAddToQueue => Get("Queue.AddToQueue", "Add to queue");

    /// <summary>
    /// The waiting count goes after the dash: 2 gives "Added to queue - 2 waiting".
    /// </summary>
    public static string QueueAdded(int waiting) => Get("Queue.Added", "Added to queue - {0} waiting", waiting);

    /// <summary>
    /// This is the confirmation for an edited job. QueueEditTargetGone is the text for when the job
    /// left the queue first.
    /// </summary>
    public static string QueueUpdated => Get("Queue.Updated", "Job updated");

    public static string QueueEditTargetGone => Get("Queue.EditTargetGone",
        "That job is no longer in the queue - the changes were not applied");

    // ---- Between jobs -------------------------------------------------------

    public static string QueueConfigureNext => Get("Queue.ConfigureNext",
                                                    "Configure the next job - it will join the queue");

    // With the cancel link - the auto-start countdown's only escape.
    public static string QueueAutoStart(int seconds) => Get("Queue.AutoStart",
                                                             "Next in queue starts in {0} s", seconds);

    /// <summary>
    /// This is the cancel link text for the countdown. QueueAutoStartCancelled is the message
    /// afterwards and says the queue is kept.
    /// </summary>
    public static string QueueAutoStartCancel => Get("Queue.AutoStartCancel", "cancel");
    public static string QueueAutoStartCancelled => Get("Queue.AutoStartCancelled",
                                                         "Auto-start cancelled - the queue is kept");

    /// <summary>
    /// This is a manual start label; its key is separate from QueueHaltedByStop, which describes
    /// the held queue.
    /// </summary>
    public static string QueueStartNext => Get("Queue.StartNext", "Start the next job");

    public static string QueueHaltedByStop => Get("Queue.HaltedByStop",
                                                   "Queue held - start the next job when you are ready");

    // Shown when a job ended badly and the queue moves on.
    public static string QueueContinuingAfterFailure => Get("Queue.ContinuingAfterFailure",
                                                             "That job failed - starting the next one");

    // The one-line stand-in while the panel is collapsed: either what is running now
    // or how many are still waiting.
    public static string QueuePeekProcessing => Get("Queue.PeekProcessing", "Processing");
    /// <summary>
    /// 3 gives "Processing - 3 queued". QueuePeekProcessing is the variant with no count.
    /// </summary>
    public static string QueuePeekWaiting(int waiting) => Get("Queue.PeekWaiting", "Processing - {0} queued", waiting);

    // ==== Setup page ========================================================
    //
    // The entry page. The rig choice and the sport reshape the rest of the
    // flow, so those keys say what picking them means rather than naming
    // config values.

    public static string SetupTitle => Get("Setup.Title", "Setup");
    public static string SetupHeading => Get("Setup.Heading", "Set up the recording");

    public static string SetupSubtitle => Get("Setup.Subtitle",
                                               "Tell AutoCam how the match was filmed and which sport is being played - everything after adapts to this.");

    public static string SetupCameraRig => Get("Setup.CameraRig", "Camera rig");
    /// <summary>
    /// These are the rig names and their body lines; each body describes what the rig choice means.
    /// </summary>
    public static string SetupRigSingle => Get("Setup.RigSingle", "Single camera");

    public static string SetupRigSingleBody => Get("Setup.RigSingleBody",
        "One wide-angle camera or an existing panoramic recording.");

    public static string SetupRigStitch => Get("Setup.RigStitch", "Two cameras - stitch");

    public static string SetupRigStitchBody => Get("Setup.RigStitchBody",
        "Left and right cameras stitched into one panorama.");

    /// <summary>
    /// This is the section label. The sport names come from SportName.
    /// </summary>
    public static string SetupSport => Get("Setup.Sport", "Sport");

    /// <summary>
    /// The switch picks a key named after the enum case, with its English wording: Sport.Soccer
    /// reads "Football" in English. A value not listed falls to the discard arm and returns
    /// sport.ToString() without going through the catalogue. That is its case name if it has one,
    /// otherwise its number as text.
    /// </summary>
    public static string SportName(Sport sport) => sport switch
    {
        Sport.Soccer => Get("Sport.Soccer", "Football"),
        Sport.Basketball => Get("Sport.Basketball", "Basketball"),
        Sport.Handball => Get("Sport.Handball", "Handball"),
        Sport.Futsal => Get("Sport.Futsal", "Futsal"),
        Sport.Other => Get("Sport.Other", "Other"),
        _ => sport.ToString()
    };

    /// <summary>
    /// There is one body line per sport, matching the five cases named in SportName. Each is its
    /// own property rather than a switch.
    /// </summary>
    public static string SetupSoccerBody => Get("Setup.SoccerBody", "Ball-led panning with distance-based zoom.");
    public static string SetupBasketballBody => Get("Setup.BasketballBody", "Half-court tracking, steady constant zoom.");

    public static string SetupHandballBody => Get("Setup.HandballBody",
                                                   "Fast end-to-end play, indoor courts.");

    public static string SetupFutsalBody => Get("Setup.FutsalBody", "Indoor small-pitch play, fixed zoom.");
    public static string SetupOtherBody => Get("Setup.OtherBody", "Ball-led tracking for any field sport.");

    /// <summary>
    /// These cover loading a preset: button, hint, dialog title, and the message after success.
    /// </summary>
    public static string SetupLoadPreset => Get("Setup.LoadPreset", "Load preset...");
    public static string SetupPresetHint => Get("Setup.PresetHint", "Presets restore all settings except the Source step ones.");
    public static string SetupLoadPresetDialog => Get("Setup.LoadPresetDialog", "Load processing configuration");
    public static string SetupPresetLoaded => Get("Setup.PresetLoaded", "Preset loaded - pick your footage, then check the field marking");

    /// <summary>
    /// detail goes after the colon unchanged.
    /// </summary>
    public static string SetupConfigLoadError(string detail)
        => Get("Setup.ConfigLoadError", "Config load error: {0}", detail);

    // Names WHERE the keys came from: a saved preset quietly unable to
    // reproduce its run must not look the same as an ordinary bad file.
    public static string SetupPresetKeysIgnored(string keys) => Get("Setup.PresetKeysIgnored",
        "This preset contains settings this version does not recognise and they were ignored: {0}", keys);

    /// <summary>
    /// The wording matches SetupPresetKeysIgnored except for the source named at the start. keys is
    /// one joined list.
    /// </summary>
    public static string SetupSessionKeysIgnored(string keys) => Get("Setup.SessionKeysIgnored",
        "Your last session contains settings this version does not recognise and they were ignored: {0}", keys);

    /// <summary>
    /// This accessor returns the message only; detecting where the app runs from happens elsewhere.
    /// </summary>
    public static string SetupRunningFromDiskImage => Get("Setup.RunningFromDiskImage",
        "Autocam is running from the disk image. Drag it to the Applications folder and start it from there.");

    /// <summary>
    /// The reset flow uses a button, a dialog title, a body, two answers and a done message, each
    /// under its own key.
    /// </summary>
    public static string SetupReset => Get("Setup.Reset", "Reset settings...");
    public static string SetupResetTitle => Get("Setup.ResetTitle", "Reset settings");

    // Spells out both the scope and the consequence.
    public static string SetupResetBody => Get("Setup.ResetBody",
        "Reset every setting to its default and forget the last session? Presets and favourites are kept.");

    public static string SetupResetConfirm => Get("Setup.ResetConfirm", "Reset");
    public static string SetupResetCancel => Get("Setup.ResetCancel", "Cancel");
    public static string SetupResetDone => Get("Setup.ResetDone", "Settings reset to defaults");

    // ==== Source page =======================================================
    //
    // File, stream and camera sources, calibration, trim, and the two-camera
    // stitch preparation.

    public static string SourceTitle => Get("Source.Title", "Source");

    public static string SourceHeading => Get("Source.Heading", "Where is the footage coming from?");

    /// <summary>
    /// There is one subtitle per rig: the stitch one asks for left and right inputs, the single one
    /// for one input.
    /// </summary>
    public static string SourceSubtitleStitch => Get("Source.SubtitleStitch",
                                                      "Pick the inputs for the left and right cameras - files or live streams.");

    public static string SourceSubtitleSingle => Get("Source.SubtitleSingle", "Pick the input for your camera.");

    /// <summary>
    /// This is the segment label; File, Stream and Camera are its three choices.
    /// </summary>
    public static string SourceSegmentLabel => Get("Source.SegmentLabel", "Source");
    public static string SourceSegmentFile => Get("Source.SegmentFile", "File");
    public static string SourceSegmentStream => Get("Source.SegmentStream", "Stream");
    public static string SourceSegmentCamera => Get("Source.SegmentCamera", "Camera");

    /// <summary>
    /// These are input labels: a single input, left and right inputs, and camera-specific labels
    /// for the camera segment.
    /// </summary>
    public static string SourceInput => Get("Source.Input", "Input");
    public static string SourceLeftInput => Get("Source.LeftInput", "Left input");
    public static string SourceRightInput => Get("Source.RightInput", "Right input");
    public static string SourceCameraInput => Get("Source.CameraInput", "Camera input");
    public static string SourceLeftCamera => Get("Source.LeftCamera", "Left camera");
    public static string SourceRightCamera => Get("Source.RightCamera", "Right camera");

    // The stream rows name their side only in stitch mode, where "Stream" alone
    // would not say which camera the URL feeds.
    public static string SourceLeftStream => Get("Source.LeftStream", "Left stream");
    public static string SourceRightStream => Get("Source.RightStream", "Right stream");

    public static string SourceNoVideosSelected => Get("Source.NoVideosSelected", "No videos selected");
    /// <summary>
    /// The dialog title ends with a colon and speaks of one or more videos.
    /// </summary>
    public static string SourceSelectVideosDialog => Get("Source.SelectVideosDialog", "Select video(s):");
    public static string SourceFileRemoved => Get("Source.FileRemoved", "File removed from the list");
    public static string SourceStreamUrlLabel => Get("Source.StreamUrlLabel", "Stream URL");

    /// <summary>
    /// The placeholder lists schemes separated by spaced hyphens. It is display text and does not
    /// restrict what can be entered.
    /// </summary>
    public static string SourceStreamUrlPlaceholder => Get("Source.StreamUrlPlaceholder",
                                                            "rtsp://  -  rtmp://  -  http:// (HLS)");

    public static string SourcePaste => Get("Source.Paste", "Paste");
    public static string SourceUrlPasted => Get("Source.UrlPasted", "Stream URL pasted from clipboard");
    public static string SourceCheckingVideos => Get("Source.CheckingVideos", "Checking selected videos...");
    /// <summary>
    /// These are single-input validation texts. SourceSelectBothFiles and SourceEnterBothUrls are
    /// their stitch-mode twins.
    /// </summary>
    public static string SourceSelectFileFirst => Get("Source.SelectFileFirst", "Select a video file first");
    public static string SourceEnterUrlFirst => Get("Source.EnterUrlFirst", "Enter a stream URL first");

    /// <summary>
    /// The input validation texts name three scheme families. OutputServiceUrlSchemeError lists a
    /// longer set for the output URL.
    /// </summary>
    public static string SourceEnterValidUrl => Get("Source.EnterValidUrl",
                                                     "Enter a valid stream URL (rtsp / rtmp / http)");

    public static string SourceSelectBothFiles => Get("Source.SelectBothFiles", "Select video files from both cameras first");
    public static string SourceEnterBothUrls => Get("Source.EnterBothUrls", "Enter both left and right stream URLs");

    public static string SourceEnterValidUrls => Get("Source.EnterValidUrls",
                                                      "Enter valid stream URLs (rtsp / rtmp / http)");

    /// <summary>
    /// This is the camera-segment counterpart of the file and URL checks for stitch mode.
    /// </summary>
    public static string SourceAssignCameraSides => Get("Source.AssignCameraSides",
                                                         "Assign cameras as left and right sources first");

    /// <summary>
    /// These are per-side error prefixes, and detail is appended as given: "cannot open" gives
    /// "Left input error: cannot open".
    /// </summary>
    public static string SourceLeftInputError(string detail) => Get("Source.LeftInputError",
                                                                     "Left input error: {0}", detail);

    public static string SourceRightInputError(string detail) => Get("Source.RightInputError",
                                                                      "Right input error: {0}", detail);

    public static string SourceNoValidVideos => Get("Source.NoValidVideos", "No valid videos selected.");
    /// <summary>
    /// detail follows the colon. SourceNoValidVideos is the case without a detail argument.
    /// </summary>
    public static string SourceAnalyzeFailed(string detail) => Get("Source.AnalyzeFailed", "Failed to analyze selected videos: {0}", detail);

    /// <summary>
    /// label names the input and count the excluded files. ("Left input", 2) gives "Left input: 2
    /// selected videos were excluded. ...". The English noun stays plural even for a count of one.
    /// </summary>
    public static string SourceExcluded(string label, int count) => Get("Source.Excluded",
                                                                         "{0}: {1} selected videos were excluded. Only the highest-resolution videos will be used.", label, count);

    /// <summary>
    /// This is the header for a per-file list built from the two line forms that follow.
    /// </summary>
    public static string SourceExcludedHeader(int count) => Get("Source.ExcludedHeader",
                                                                 "{0} selected videos were excluded:", count);

    /// <summary>
    /// ("b.mp4", 1920, 1080, 3840, 2160) gives "b.mp4: 1920x1080, lower than the 3840x2160 of the
    /// other videos".
    /// </summary>
    public static string SourceExcludedLowerRes(string name, int width, int height, int keptWidth, int keptHeight)
        => Get("Source.ExcludedLowerRes", "{0}: {1}x{2}, lower than the {3}x{4} of the other videos",
            name, width, height, keptWidth, keptHeight);

    /// <summary>
    /// This is the other per-file reason: the file could not be opened. The name is inserted before
    /// the colon.
    /// </summary>
    public static string SourceExcludedOpenFailed(string name) => Get("Source.ExcludedOpenFailed",
                                                                       "{0}: could not be opened", name);

    public static string SourceStreamChecking => Get("Source.StreamChecking", "Checking stream...");

    /// <summary>
    /// fps is a string, so its precision is set before the call: (3840, 2160, "29.97") gives
    /// "3840x2160 - 29.97 fps".
    /// </summary>
    public static string SourceMediaChip(int width, int height, string fps)
        => Get("Source.MediaChip", "{0}x{1} - {2} fps", width, height, fps);

    // ---- Camera calibration -------------------------------------------------

    // The heading + split toggle row.
    public static string SourceCalibrationLabel => Get("Source.CalibrationLabel", "Calibration");

    /// <summary>
    /// These are per-side headings for split calibration. SourceCalibrationSplitToggle switches
    /// between one shared calibration and two.
    /// </summary>
    public static string SourceCalibrationLeftLabel => Get("Source.CalibrationLeftLabel", "Left camera calibration");

    public static string SourceCalibrationRightLabel => Get("Source.CalibrationRightLabel", "Right camera calibration");

    public static string SourceCalibrationSplitToggle => Get("Source.CalibrationSplitToggle",
                                                              "Different calibration per camera");

    public static string SourceCalibrationPlaceholder => Get("Source.CalibrationPlaceholder",
                                                              "Choose camera model");

    // The chip says what is now in force on that side - a filename like
    // "gopro_hero9_4k.json" is not that.
    public static string SourceCalibrationResolution(string value)
        => Get("Source.CalibrationResolution", "Resolution: {0}", value);
    /// <summary>
    /// This is the file dialog title. CalibCustomFileHint names the .npz and .json types in its
    /// text.
    /// </summary>
    public static string SourceSelectCalibrationDialog => Get("Source.SelectCalibrationDialog",
                                                               "Select calibration file");
    /// <summary>
    /// This is the validation message for a missing calibration.
    /// </summary>
    public static string SourceChooseCalibrationFirst => Get("Source.ChooseCalibrationFirst",
                                                              "Choose the camera calibration first");

    // ---- Preparing stitching ------------------------------------------------

    public static string SourcePrepareStitching => Get("Source.PrepareStitching", "Prepare stitching");

    // Said once, under the button.
    public static string SourcePrepareHint => Get("Source.PrepareHint", "Required before field marking.");

    // ---- Trim ---------------------------------------------------------------

    public static string SourceTrimLabel => Get("Source.TrimLabel", "Trim");
    /// <summary>
    /// The Start and End labels share the H:MM:SS placeholder.
    /// </summary>
    public static string SourceTrimStart => Get("Source.TrimStart", "Start");
    public static string SourceTrimEnd => Get("Source.TrimEnd", "End");

    /// <summary>
    /// This is a placeholder only. SourceTrimInvalid also names a plain number of seconds, which
    /// the placeholder does not show.
    /// </summary>
    public static string SourceTrimPlaceholder => Get("Source.TrimPlaceholder", "H:MM:SS");

    /// <summary>
    /// length is formatted text: "0:45:00" gives "Clip length: 0:45:00".
    /// </summary>
    public static string SourceTrimClipLength(string length)
        => Get("Source.TrimClipLength", "Clip length: {0}", length);

    /// <summary>
    /// This is one of three trim errors: bad format, start not before end, and end past the source.
    /// </summary>
    public static string SourceTrimInvalid => Get("Source.TrimInvalid",
                                                   "Enter the trim times as H:MM:SS or a number of seconds");

    public static string SourceTrimStartAfterEnd => Get("Source.TrimStartAfterEnd",
                                                         "The trim start must come before the trim end");

    /// <summary>
    /// duration is the source length as text, inserted inside the parentheses.
    /// </summary>
    public static string SourceTrimEndBeyondDuration(string duration) => Get("Source.TrimEndBeyondDuration",
                                                                              "The trim end is past the end of the source ({0})", duration);
    /// <summary>
    /// This is the duration field for streams. SourceDurationInvalid names the same two formats as
    /// the trim fields.
    /// </summary>
    public static string SourceDurationLabel => Get("Source.DurationLabel", "Duration");

    public static string SourceDurationHint => Get("Source.DurationHint",
                                                    "Leave empty to run until the stream ends");

    public static string SourceDurationInvalid => Get("Source.DurationInvalid",
                                                       "Enter the duration as H:MM:SS or a number of seconds");

    /// <summary>
    /// These are progress and result texts of stitch preparation, from the first notice to success
    /// or failure.
    /// </summary>
    public static string SourcePreparingFirst => Get("Source.PreparingFirst",
                                                      "Preparing stitching first - required before field marking");

    public static string SourcePreparing => Get("Source.Preparing", "Preparing stitching...");
    public static string SourceStitchReady => Get("Source.StitchReady", "Stitch maps computed - panorama ready");
    /// <summary>
    /// (3840, 1080) gives "Stitch OK - 3840x1080 panorama". SourceStitchOkPlain is the form without
    /// a size.
    /// </summary>
    public static string SourceStitchOk(int width, int height) => Get("Source.StitchOk", "Stitch OK - {0}x{1} panorama", width, height);
    public static string SourceStitchOkPlain => Get("Source.StitchOkPlain", "Stitch OK - panorama ready");

    /// <summary>
    /// detail follows a full stop and a space, so the result reads as two sentences.
    /// </summary>
    public static string SourceStitchFailed(string detail) => Get("Source.StitchFailed",
                                                                   "Stitching preparation failed. {0}", detail);

    /// <summary>
    /// This is the short chip text; the stop control's label has its own key, apart from
    /// ProcessingStop.
    /// </summary>
    public static string SourceStitchFailedChip => Get("Source.StitchFailedChip", "Stitching failed");
    public static string SourceStopPreparing => Get("Source.StopPreparing", "Stop");
    public static string SourceStitchStopped => Get("Source.StitchStopped", "Preparation stopped");

    // Essential guidance after a failed preparation.
    public static string SourceStitchRequirements => Get("Source.StitchRequirements",
        "Make sure first left/right input videos are at least 10 min long. Make sure you selected the calibration file which corresponds to your camera's settings.");

    // Progress phases, from StitchPhase.
    public static string SourceStitchPhaseSyncingAudio => Get("Source.StitchPhaseSyncingAudio",
                                                               "Syncing camera audio...");

    /// <summary>
    /// There is one accessor per stitch phase; only the matching phase takes arguments.
    /// </summary>
    public static string SourceStitchPhaseSyncingVideo => Get("Source.StitchPhaseSyncingVideo",
                                                               "Syncing camera video...");

    public static string SourceStitchPhaseSynced => Get("Source.StitchPhaseSynced", "Cameras synced");

    /// <summary>
    /// (2, 3) gives "Matching frames (attempt 2 of 3)". index is shown as passed, so a zero-based
    /// index would read "attempt 0 of 3".
    /// </summary>
    public static string SourceStitchPhaseMatching(int index, int total) => Get("Source.StitchPhaseMatching",
                                                                                 "Matching frames (attempt {0} of {1})", index, total);

    public static string SourceStitchPhaseComposing => Get("Source.StitchPhaseComposing",
                                                            "Composing stitch maps...");

    public static string SourceStitchPhaseDone => Get("Source.StitchPhaseDone", "Panorama saved");

    // ---- Errors -------------------------------------------------------------

    public static string SourceSameFileBothSides => Get("Source.SameFileBothSides",
        "The left and right inputs share a recording. Pick different files for each camera.");

    /// <summary>
    /// These are the file and stream versions of the same-input error, with separate keys.
    /// </summary>
    public static string SourceSameStreamBothSides => Get("Source.SameStreamBothSides",
        "The left and right inputs are the same stream. Pick a different camera for each side.");

    // An input whose frame size the calibration cannot have seen.
    public static string SourceStitchResolutionMismatch(string video, string calibration) => Get(
        "Source.StitchResolutionMismatch",
        "The video is {0} but the chosen calibration expects {1}. Pick the calibration that matches the camera's recording settings.", video, calibration);

    /// <summary>
    /// This is a generic frame-size error. SourceStitchResolutionMismatch names both sizes:
    /// ("1920x1080", "3840x2160") gives "The video is 1920x1080 but the chosen calibration expects
    /// 3840x2160. ...".
    /// </summary>
    public static string SourceStitchErrorFrameSize => Get("Source.StitchErrorFrameSize",
        "The video resolution does not match the chosen calibration. Pick the calibration that matches the camera's recording settings.");

    /// <summary>
    /// These are calibration errors for a missing file, invalid contents, and a file count that
    /// differs from the input count.
    /// </summary>
    public static string SourceStitchErrorCalibrationMissing => Get("Source.StitchErrorCalibrationMissing",
                                                                     "The calibration file could not be found.");

    public static string SourceStitchErrorCalibrationInvalid => Get("Source.StitchErrorCalibrationInvalid",
        "The calibration file is not valid (camera matrix or distortion missing).");

    public static string SourceStitchErrorCalibrationCount => Get("Source.StitchErrorCalibrationCount",
                                                                   "The number of calibration files does not match the number of inputs.");

    /// <summary>
    /// This is the error for a panorama image that could not be written, with no detail slot.
    /// </summary>
    public static string SourceStitchErrorSaveFailed => Get("Source.StitchErrorSaveFailed",
                                                             "The panorama image could not be saved.");

    /// <summary>
    /// This is a catch-all that appends the raw detail after the colon.
    /// </summary>
    public static string SourceStitchErrorUnexpected(string detail)
        => Get("Source.StitchErrorUnexpected", "Unexpected stitcher error: {0}", detail);

    /// <summary>
    /// The timeout text names cloud drives as a cause to check. It only describes; it does not
    /// detect where the file is.
    /// </summary>
    public static string SourceStitchErrorReadTimeout => Get("Source.StitchErrorReadTimeout",
        "Reading the video took too long. If the file is on a cloud drive (Google Drive, iCloud, OneDrive), copy it to the local disk first.");

    /// <summary>
    /// These are labels for the two calibration model types.
    /// </summary>
    public static string CalibTypeFisheye => Get("Calib.TypeFisheye", "Fisheye");
    public static string CalibTypePinhole => Get("Calib.TypePinhole", "Pinhole");

    // Model name of the "Other" group - translated because it is shown verbatim.
    public static string CalibOtherFiles => Get("Calib.OtherFiles", "Other calibration files");

    /// <summary>
    /// This entry is for picking a calibration file from disk; its hint names the accepted
    /// extensions as text.
    /// </summary>
    public static string CalibCustomFile => Get("Calib.CustomFile", "Custom camera calibration file");
    public static string CalibCustomFileHint => Get("Calib.CustomFileHint", "Pick a .npz or .json file from disk");
    public static string CalibChooseTitle => Get("Calib.ChooseTitle", "Choose camera calibration");
    public static string CalibChooseSubtitle => Get("Calib.ChooseSubtitle",
        "Pick the camera and the settings the match was filmed with.");
    /// <summary>
    /// This is a search placeholder; the examples in it are display text only.
    /// </summary>
    public static string CalibSearchPlaceholder => Get("Calib.SearchPlaceholder",
                                                        "Search camera or settings - e.g. GoPro 13, 4:3");
    /// <summary>
    /// These are filter labels for all brands and favourites. The tip describes what marking a
    /// favourite does.
    /// </summary>
    public static string CalibBrandAll => Get("Calib.BrandAll", "All");
    public static string CalibFavourites => Get("Calib.Favourites", "Favourites");
    public static string CalibFavouriteTip => Get("Calib.FavouriteTip", "Keep at the top of the list");
    /// <summary>
    /// The query is quoted as in PresetNoMatches, but this message has no closing full stop.
    /// </summary>
    public static string CalibNoMatches(string query) => Get("Calib.NoMatches",
                                                              "No calibration matches \"{0}\"", query);
    /// <summary>
    /// This is shown where no calibration has been chosen yet.
    /// </summary>
    public static string CalibNotChosen => Get("Calib.NotChosen", "No calibration chosen");
}
