/*
 * Holds the application's persisted settings as one mutable object serialized with
 * System.Text.Json, each property pinned to an explicit camelCase JSON key so renaming a C#
 * property does not change the stored key. Property initializers supply the defaults, so a key
 * missing from the JSON keeps its default value. Lists and nested objects start as empty
 * instances, so freshly built or partially stored settings can be iterated without null checks,
 * though an explicit JSON null replaces them. EffectiveSacnUniverses bridges the per-universe sACN
 * list and the older two-universe fields: while the list has entries it returns that same list
 * instance, otherwise it builds two new entries on every call that are not stored back.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CueDirector.Models
{
    /// <summary>
    /// Persisted application settings.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Defaults to 1, so a stored file without this key loads as version 1; nothing in this
        /// class reads or checks it.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;

        // ── Licensing / EULA ────────────────────────────────────────────────

        [JsonPropertyName("eulaAccepted")]
        public bool EulaAccepted { get; set; }

        /// <summary>
        /// Nullable, so it stays null when the key is absent, unlike the string settings below that
        /// default to empty.
        /// </summary>
        [JsonPropertyName("licenseKey")]
        public string? LicenseKey { get; set; }

        // ── sACN output (DMX lighting) ──────────────────────────────────────

        [JsonPropertyName("sacnEnabled")]
        public bool SacnEnabled { get; set; }

        /// <summary>Art-Net UDP output.</summary>
        [JsonPropertyName("artNetEnabled")]
        public bool ArtNetEnabled { get; set; }

        /// <summary>
        /// The sACN, Art-Net and Enttec flags are independent booleans that all default to false,
        /// so any combination of outputs can be on at the same time.
        /// </summary>
        [JsonPropertyName("enttecEnabled")]
        public bool EnttecEnabled { get; set; }

        /// <summary>
        /// Default source name when the key is missing.
        /// </summary>
        [JsonPropertyName("sacnSourceName")]
        public string SacnSourceName { get; set; } = "CueDirector";

        /// <summary>
        /// Stored as a byte, so only 0–255 fits; a larger JSON number fails deserialization rather
        /// than being clamped. Defaults to 100.
        /// </summary>
        [JsonPropertyName("sacnPriority")]
        public byte SacnPriority { get; set; } = 100;

        /// <summary>
        /// Network interface to bind sACN transmission to.
        /// </summary>
        [JsonPropertyName("sacnNetworkAdapter")]
        public string SacnNetworkAdapter { get; set; } = string.Empty;

        /// <summary>Universe 1 DMX universe number (1–63999).</summary>
        [JsonPropertyName("sacnUniverse1Number")]
        public int SacnUniverse1Number { get; set; } = 1;

        /// <summary>Universe 1 destination IP.</summary>
        [JsonPropertyName("sacnUniverse1IpAddress")]
        public string SacnUniverse1IpAddress { get; set; } = string.Empty;

        /// <summary>Universe 2 DMX universe number (1–63999).</summary>
        [JsonPropertyName("sacnUniverse2Number")]
        public int SacnUniverse2Number { get; set; } = 2;

        /// <summary>Universe 2 destination IP.</summary>
        [JsonPropertyName("sacnUniverse2IpAddress")]
        public string SacnUniverse2IpAddress { get; set; } = string.Empty;

        /// <summary>
        /// Per-universe sACN config.
        /// </summary>
        [JsonPropertyName("sacnUniverses")]
        public List<SacnUniverseEntry> SacnUniverses { get; set; } = new();

        /// <summary>
        /// The sACN universes to send (and to list on DMX Output): the per-universe list,
        /// or while it is empty the older universe 1 / 2 fields.
        /// </summary>
        public List<SacnUniverseEntry> EffectiveSacnUniverses() => SacnUniverses.Count > 0 ? SacnUniverses :
        [
            new() { DmxUniverse = 1, SacnUniverseNumber = SacnUniverse1Number, IpAddress = SacnUniverse1IpAddress },
            new() { DmxUniverse = 2, SacnUniverseNumber = SacnUniverse2Number, IpAddress = SacnUniverse2IpAddress },
        ];

        // ── Art-Net output ──────────────────────────────────────────────────

        /// <summary>Network interface to bind Art-Net sockets to.</summary>
        [JsonPropertyName("artNetNetworkAdapter")]
        public string ArtNetNetworkAdapter { get; set; } = string.Empty;

        /// <summary>
        /// Art-Net universe config list.
        /// </summary>
        [JsonPropertyName("artNetUniverses")]
        public List<ArtNetUniverseEntry> ArtNetUniverses { get; set; } = new();

        // ── Enttec DMX USB Pro output ───────────────────────────────────────

        /// <summary>
        /// COM port name for DMX Universe 1 (e.g. "COM3").
        /// </summary>
        [JsonPropertyName("enttecUniverse1Port")]
        public string EnttecUniverse1Port { get; set; } = string.Empty;

        /// <summary>COM port name for DMX Universe 2 (e.g. "COM4").</summary>
        [JsonPropertyName("enttecUniverse2Port")]
        public string EnttecUniverse2Port { get; set; } = string.Empty;

        // ── Stage Player ────────────────────────────────────────────────────

        /// <summary>
        /// Local IP of the machine running Stage Player.
        /// </summary>
        [JsonPropertyName("stagePlayerIpAddress")]
        public string StagePlayerIpAddress { get; set; } = string.Empty;

        /// <summary>Stage Player REST API port. Default 8080.</summary>
        [JsonPropertyName("stagePlayerPort")]
        public int StagePlayerPort { get; set; } = 8080;

        // ── Remote ──────────────────────────────────────────────────────────

        [JsonPropertyName("remoteEnabled")]
        public bool RemoteEnabled { get; set; } = true;

        /// <summary>
        /// Defaults to empty while RemoteEnabled defaults to true.
        /// </summary>
        [JsonPropertyName("remotePin")]
        public string RemotePin { get; set; } = string.Empty;

        // ── Folder defaults ─────────────────────────────────────────────────

        [JsonPropertyName("pdfScriptsFolder")]
        public string? PdfScriptsFolder { get; set; }

        /// <summary>
        /// The folder settings are nullable and stay null until set, so code reading them must
        /// handle both null and a path.
        /// </summary>
        [JsonPropertyName("showFilesFolder")]
        public string? ShowFilesFolder { get; set; }

        /// <summary>
        /// Null when no library folder has been chosen.
        /// </summary>
        [JsonPropertyName("audioLibraryFolder")]
        public string? AudioLibraryFolder { get; set; }

        [JsonPropertyName("videoLibraryFolder")]
        public string? VideoLibraryFolder { get; set; }

        /// <summary>
        /// Screen 1 and screen 2 keep separate folders.
        /// </summary>
        [JsonPropertyName("videoScreen1Folder")]
        public string? VideoScreen1Folder { get; set; }

        [JsonPropertyName("videoScreen2Folder")]
        public string? VideoScreen2Folder { get; set; }

        [JsonPropertyName("presentationFolder")]
        public string? PresentationFolder { get; set; }

        /// <summary>
        /// Null until a recordings folder is chosen.
        /// </summary>
        [JsonPropertyName("videoRecordingsFolder")]
        public string? VideoRecordingsFolder { get; set; }

        [JsonPropertyName("creditFolder")]
        public string? CreditFolder { get; set; }

        /// <summary>
        /// Null until a backup folder is chosen.
        /// </summary>
        [JsonPropertyName("backupFolder")]
        public string? BackupFolder { get; set; }

        // ── Pan/zoom state (persisted per last use) ─────────────────────────

        [JsonPropertyName("stagePlotZoom")]
        public double StagePlotZoom { get; set; }

        /// <summary>
        /// Pan offsets have no initializer and load as 0.0 when absent.
        /// </summary>
        [JsonPropertyName("stagePlotPanX")]
        public double StagePlotPanX { get; set; }

        [JsonPropertyName("stagePlotPanY")]
        public double StagePlotPanY { get; set; }

        /// <summary>
        /// Unlike the opacities, the zoom values have no initializer, so a missing key gives 0.0
        /// rather than 1.0.
        /// </summary>
        [JsonPropertyName("plotEditorZoom")]
        public double PlotEditorZoom { get; set; }

        [JsonPropertyName("plotEditorPanX")]
        public double PlotEditorPanX { get; set; }

        [JsonPropertyName("plotEditorPanY")]
        public double PlotEditorPanY { get; set; }

        /// <summary>
        /// Each editor keeps its own zoom and pan triple, so restoring one view does not move the
        /// others.
        /// </summary>
        [JsonPropertyName("lightingEditorZoom")]
        public double LightingEditorZoom { get; set; }

        [JsonPropertyName("lightingEditorPanX")]
        public double LightingEditorPanX { get; set; }

        [JsonPropertyName("lightingEditorPanY")]
        public double LightingEditorPanY { get; set; }

        /// <summary>Stage width in feet. Default 40 ft.</summary>
        [JsonPropertyName("stageWidthFeet")]
        public double StageWidthFeet { get; set; } = 40.0;

        /// <summary>Stage depth in feet. Default 30 ft.</summary>
        [JsonPropertyName("stageDepthFeet")]
        public double StageDepthFeet { get; set; } = 30.0;

        // ── Recording ───────────────────────────────────────────────────────

        [JsonPropertyName("recordingAudioDeviceName")]
        public string RecordingAudioDeviceName { get; set; } = string.Empty;

        /// <summary>
        /// A free string defaulting to "Medium"; this class does not restrict it to a fixed set of
        /// values.
        /// </summary>
        [JsonPropertyName("recordingQuality")]
        public string RecordingQuality { get; set; } = "Medium";

        // ── Audio devices ───────────────────────────────────────────────────

        [JsonPropertyName("audioPlaybackDeviceName")]
        public string AudioPlaybackDeviceName { get; set; } = string.Empty;

        /// <summary>
        /// Empty by default, like the playback device name above.
        /// </summary>
        [JsonPropertyName("audioInputDeviceName")]
        public string AudioInputDeviceName { get; set; } = string.Empty;

        // ── Periphery: Stage Plot elements ──────────────────────────────────

        [JsonPropertyName("plotElements")]
        public List<PlotElement> PlotElements { get; set; } = new();

        /// <summary>
        /// Defaults to fully opaque (1.0).
        /// </summary>
        [JsonPropertyName("plotOpacity")]
        public double PlotOpacity { get; set; } = 1.0;

        // ── Floating window positions ───────────────────────────────────────

        [JsonPropertyName("ptzThumbnailLeft")]
        public double PtzThumbnailLeft { get; set; } = double.NaN;

        /// <summary>
        /// Window coordinates default to NaN rather than 0, so a saved position at 0 stays
        /// distinguishable from no saved position.
        /// </summary>
        [JsonPropertyName("ptzThumbnailTop")]
        public double PtzThumbnailTop { get; set; } = double.NaN;

        [JsonPropertyName("screenPreviewLeft")]
        public double ScreenPreviewLeft { get; set; } = double.NaN;

        /// <summary>
        /// Same NaN default as the other floating-window coordinates.
        /// </summary>
        [JsonPropertyName("screenPreviewTop")]
        public double ScreenPreviewTop { get; set; } = double.NaN;

        // ── Lighting ────────────────────────────────────────────────────────

        [JsonPropertyName("lightingEditorGraphicsOpacity")]
        public double LightingEditorGraphicsOpacity { get; set; } = 1.0;

        /// <summary>
        /// Scenes and groups share the LightingPreset type but are kept in separate lists.
        /// </summary>
        [JsonPropertyName("lightingScenes")]
        public List<LightingPreset> LightingScenes { get; set; } = new();

        [JsonPropertyName("lightingGroups")]
        public List<LightingPreset> LightingGroups { get; set; } = new();

        /// <summary>
        /// Named RGBW colour entries, each with its own fixture id list.
        /// </summary>
        [JsonPropertyName("lightingColors")]
        public List<LightingColor> LightingColors { get; set; } = new();

        [JsonPropertyName("fixtures")]
        public List<FixtureInstance> Fixtures { get; set; } = new();

        /// <summary>
        /// Starts empty until states are stored.
        /// </summary>
        [JsonPropertyName("lightingStates")]
        public List<LightingState> LightingStates { get; set; } = new();

        [JsonPropertyName("pixelStrands")]
        public List<PixelStrand> PixelStrands { get; set; } = new();

        // ── Video / PTZ ─────────────────────────────────────────────────────

        [JsonPropertyName("ptz")]
        public PtzNdiSettings Ptz { get; set; } = new();

        /// <summary>
        /// Nested settings objects are created up front, so a missing key yields
        /// default-constructed settings instead of null.
        /// </summary>
        [JsonPropertyName("ndiOutput")]
        public NdiOutputSettings NdiOutput { get; set; } = new();

        // ── X32 console ─────────────────────────────────────────────────────

        [JsonPropertyName("x32Dcas")]
        public List<X32DcaAssignment> X32Dcas { get; set; } = new();

        /// <summary>
        /// Kept as plain text; this class does not parse or validate the address.
        /// </summary>
        [JsonPropertyName("x32IpAddress")]
        public string X32IpAddress { get; set; } = string.Empty;

        // ── Props ───────────────────────────────────────────────────────────

        [JsonPropertyName("propLocations")]
        public List<PropLocation> PropLocations { get; set; } = new();

        /// <summary>
        /// Prop items are stored in their own list, alongside the prop locations.
        /// </summary>
        [JsonPropertyName("propItems")]
        public List<PropItem> PropItems { get; set; } = new();
    }
}
