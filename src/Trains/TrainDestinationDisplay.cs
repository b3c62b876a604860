/*
 * Keeps a mounted panel's text in step with the lead vehicle of the train it is mounted on. Update
 * polls every 0.25 s of unscaled time and re-resolves the leader at most once per second, or at
 * once when the mounted car changes. The label comes from TrainDestinationText.Format, and the
 * TextMesh is rewritten and rescaled only when that label changes. The mesh is built lazily on a
 * "display_text" child with a process-wide font, so without a graphics device, or after a font
 * failure, DisplayText and the hover text still update but nothing is drawn. TrainDisplayIdentity
 * is a standalone string-matching helper.
 */
using System;
using UnityEngine;
using ValheimRailway.Building;

namespace ValheimRailway.Trains
{
    /// <summary>
    /// Shows the lead train's called destination and travel state on a mounted
    /// text panel, using Unity's built-in runtime font.
    /// </summary>
    public sealed class TrainDestinationDisplay : MonoBehaviour, Hoverable
    {
        private const float RefreshSeconds = 0.25f;
        private const float LeaderRefreshSeconds = 1f;
        private const float TextWidth = 1.6f;
        private const float TextHeight = 1.5f;
        /// <summary>
        /// Static, so one font load serves every display in the process.
        /// </summary>
        private static Font _sharedFont;
        /// <summary>
        /// Once the font fails to load, no display tries again for the rest of the process.
        /// </summary>
        private static bool _fontFailed;

        private MountedPieceLink _link;
        private TrainCar _car;
        private TrainConsist _leader;
        private TextMesh _text;
        private MeshRenderer _textRenderer;
        private float _nextRefresh;
        private float _nextLeaderRefresh;
        /// <summary>
        /// Set when the text changes or the mesh is built, and cleared only after a successful fit.
        /// A fit that cannot run is retried on each refresh.
        /// </summary>
        private bool _needsFit;
        private string _displayText = string.Empty;

        public string DisplayText => _displayText;

        public string GetHoverName()
        {
            return "Train Destination Display";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            return string.IsNullOrEmpty(_displayText)
                ? "Mount on a train to show its called destination."
                : _displayText;
        }

        private void Awake()
        {
            EnsureText();
        }

        private void Update()
        {
            // Unscaled time keeps the panel refreshing even when the time scale is zero.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            RefreshDisplay();
        }

        private void RefreshDisplay()
        {
            // The cached link is fetched again whenever it reads as null or destroyed.
            if (!_link) _link = GetComponent<MountedPieceLink>();
            TrainCar mountedCar = _link ? _link.Car : null;
            // Look up the lead vehicle at most once per second, or at once
            // when the mounted car changes.
            if (mountedCar != _car || Time.unscaledTime >= _nextLeaderRefresh)
            {
                _car = mountedCar;
                _nextLeaderRefresh = Time.unscaledTime + LeaderRefreshSeconds;
                TrainConsist ownConsist = _car ? _car.GetComponent<TrainConsist>() : null;
                // FindDisplayLeader returns the car's own consist when no leader holds it, so an
                // uncoupled car shows its own state.
                _leader = ownConsist ? TrainRegistry.FindDisplayLeader(ownConsist) : null;
            }

            // Followers show the lead vehicle's destination and speed.
            string text = ComposeText(
                _leader != null,
                _leader?.StationDestinationName ?? string.Empty,
                _leader?.RequestedThrottle ?? 0f,
                _leader?.Speed ?? 0f);

            // An ordinal comparison means an unchanged label costs no TextMesh write and no refit.
            if (!string.Equals(text, _displayText, StringComparison.Ordinal))
            {
                _displayText = text;
                // Calling this on every text change lets a mesh that could not be built in Awake
                // be created later.
                EnsureText();
                if (_text)
                {
                    _text.text = text;
                    _needsFit = true;
                }
            }

            if (_needsFit) FitText();
        }

        internal static string ComposeText(bool mounted, string destination, float request, float speed)
        {
            return TrainDestinationText.Format(mounted, destination, request, speed);
        }

        private void EnsureText()
        {
            // Nothing is built if a mesh already exists, the font has failed, or the graphics
            // device type is Null, as in headless runs.
            if (_text || _fontFailed || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            Transform textObject = transform.Find("display_text");
            // Without a child named display_text the panel stays blank, but DisplayText still
            // updates.
            if (!textObject) return;

            if (!_sharedFont)
            {
                try
                {
                    // The built-in runtime font is loaded once and shared by
                    // every display.
                    _sharedFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                catch (Exception exception)
                {
                    _fontFailed = true;
                    RailwayLog.Warning("Destination display font could not load: " + exception.Message);
                    return;
                }
            }
            if (!_sharedFont) return;

            // Reuses a TextMesh already on the child, otherwise adds one.
            _text = textObject.GetComponent<TextMesh>() ?? textObject.gameObject.AddComponent<TextMesh>();
            _text.font = _sharedFont;
            _text.fontSize = 64;
            _text.characterSize = 1f;
            _text.anchor = TextAnchor.MiddleCenter;
            _text.alignment = TextAlignment.Center;
            _text.lineSpacing = 1.15f;
            _text.richText = false;
            _text.color = new Color(0.72f, 0.96f, 0.89f, 1f);
            // Shows a placeholder until the first refresh has produced a label.
            _text.text = string.IsNullOrEmpty(_displayText) ? "DESTINATION\nNOT CONNECTED" : _displayText;

            _textRenderer = textObject.GetComponent<MeshRenderer>();
            if (_textRenderer)
            {
                // The renderer must use the font's own material, or the glyphs have no texture to
                // draw from.
                _textRenderer.sharedMaterial = _sharedFont.material;
                _textRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _textRenderer.receiveShadows = false;
            }
            _needsFit = true;
        }

        /// <summary>
        /// Scales the text uniformly to fit the 1.6 x 1.5 panel. Example: bounds of 3.2 x 1.0 give
        /// min(0.5, 1.5) = 0.5. localBounds excludes the transform's own scale, so repeated fits do
        /// not compound.
        /// </summary>
        private void FitText()
        {
            if (!_text || !_textRenderer) return;
            Vector3 bounds = _textRenderer.localBounds.size;
            // Empty or not-yet-built meshes have near-zero bounds; _needsFit stays set so the fit
            // is retried.
            if (bounds.x <= 0.0001f || bounds.y <= 0.0001f) return;

            float scale = Mathf.Min(TextWidth / bounds.x, TextHeight / bounds.y);
            _text.transform.localScale = Vector3.one * scale;
            _needsFit = false;
        }
    }

    /// <summary>
    /// Deterministic labels for the destination display.
    /// </summary>
    internal static class TrainDestinationText
    {
        /// <summary>
        /// Chooses the label in priority order: not mounted, then a named destination, then any
        /// motion, then stopped. The request is clamped before the 0.01 threshold test, and a
        /// non-finite speed counts as not moving.
        /// </summary>
        internal static string Format(bool mounted, string destination, float request, float speed)
        {
            if (!mounted) return "DESTINATION\nNOT CONNECTED\n\nMount on a train";
            if (!string.IsNullOrWhiteSpace(destination))
            {
                return "DESTINATION\n" + WrapName(destination) + "\n\nCALL INBOUND";
            }
            if (Math.Abs(TrainSpeed.ClampThrottle(request)) > 0.01f || (TrainSpeed.IsFinite(speed) && Math.Abs(speed) > 0.01f))
            {
                return "DESTINATION\nNOT SET\n\nMANUAL TRAVEL";
            }
            return "DESTINATION\nNOT SET\n\nSTOPPED";
        }

        /// <summary>
        /// Flattens line breaks and trims the name, cuts it to 32 characters, and splits names
        /// longer than 16 at the last space at index 12 to 16. Example: "Upper Meadow Crossing" has
        /// its last such space at 12, giving "Upper Meadow" then "Crossing". With no space in that
        /// window the split is forced at 16, even mid-word.
        /// </summary>
        private static string WrapName(string name)
        {
            name = name.Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (name.Length > 32) name = name.Substring(0, 32);
            if (name.Length <= 16) return name;

            // LastIndexOf scans backwards from index 16 over 16 characters. A result of -1 also
            // falls below 12 and forces the split at 16.
            int split = name.LastIndexOf(' ', 16, 16);
            if (split < 12) split = 16;
            return name.Substring(0, split).TrimEnd() + "\n" + name.Substring(split).TrimStart();
        }
    }

    /// <summary>
    /// Compares display identities; an empty expected identity falls back to
    /// the raw id comparison.
    /// </summary>
    internal static class TrainDisplayIdentity
    {
        /// <summary>
        /// With an empty expected identity the result depends only on sameRawId, and actualIdentity
        /// is ignored. Otherwise the comparison is an exact, case-sensitive ordinal match.
        /// </summary>
        internal static bool Matches(string expectedIdentity, string actualIdentity, bool sameRawId)
        {
            return expectedIdentity.Length == 0
                ? sameRawId
                : string.Equals(expectedIdentity, actualIdentity, StringComparison.Ordinal);
        }
    }
}
