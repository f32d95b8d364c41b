using System;
using Rhino.PlugIns;

namespace ZenriLio.Core
{
    /// <summary>
    /// Thin wrapper around Rhino's per-plugin settings store.
    /// </summary>
    public class FenmetixSettings
    {
        /// <summary>
        /// Looked up once by the plugin's id, on first use of this class; every settings read and
        /// write goes through it.
        /// </summary>
        private static readonly PlugIn? FenmetixPlugIn = PlugIn.Find(new Guid("e8a6fd26-e4f7-45b7-92b3-907485da1f38"));

        public const string PanelPinnedOnceKey = "PanelPinnedOnce";

        /// <summary>
        /// The user's auth token, stored in the plugin's Rhino settings.
        /// </summary>
        public string? UserToken
        {
            get => FenmetixPlugIn.Settings.GetString("UserToken", null);
            set => FenmetixPlugIn.Settings.SetString("UserToken", value);
        }

        /// <summary>
        /// An empty token counts as signed out, the same as no token.
        /// </summary>
        public bool IsSignedIn => !string.IsNullOrEmpty(UserToken);
    }
}
