/*
 * Looks up display texts by key in one of two fixed tables, chosen by a single static language
 * setting. Windows call T when they build or relabel themselves and can subscribe to Changed.
 * Changed fires only when the setting actually moves to the other language.
 */
using System;
using System.Collections.Generic;

namespace ScopeViewApp
{
    /// <summary>
    /// User-facing texts in Chinese ("zh", the default) and English ("en").
    /// </summary>
    internal static class I18n
    {
        /// <summary>
        /// This is the Chinese table, and the English table below is looked up with the same keys.
        /// A key missing from the current table is shown as the key itself.
        /// </summary>
        private static readonly Dictionary<string, string> Zh = new Dictionary<string, string>
        {
            { "device", "设备类型" },
            { "select", "选择设备" },
            { "refresh", "刷新" },
            { "freq_mhz", "频率 (MHz)" },
            { "sample_rate", "采样率" },
            { "demod", "解调" },
            { "start", "开始" },
            { "stop", "停止" },
            { "calibrate", "频率校准" },
            { "menu_settings", "设置" },
            { "menu_about", "关于" },
            { "gain", "增益" },
            { "no_dev_gen", "未找到 SDRplay 设备。请确认已安装 SDRplay API 并连接设备。" },
            { "hint_rtl", "未找到 RTL-SDR 设备。请插入设备，用 Zadig 安装 WinUSB 驱动后点刷新。" },
            { "found_devices", "  |  找到 {0} 个设备" },
            { "enum_fail", "枚举设备失败: " },
            { "stopped", "已停止" },
            { "select_device", "请先选择一个设备。" },
            { "running", "运行中" },
            { "settings_title", "设置" },
            { "language", "语言" },
            { "ok", "确定" },
            { "cancel", "取消" },
            { "about_title", "关于 Scope View" },
            { "scope", "音频频谱 / 瀑布图" },
            { "audio_rate", "音频采样率" },
            { "zoom", "缩放" },
            { "align_peak", "对准峰值" },
            { "center", "中心" },
            { "peak", "峰值" },
        };

        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "device", "Device" },
            { "select", "Select" },
            { "refresh", "Refresh" },
            { "freq_mhz", "Freq (MHz)" },
            { "sample_rate", "Sample rate" },
            { "demod", "Demod" },
            { "start", "Start" },
            { "stop", "Stop" },
            { "calibrate", "Calibrate" },
            { "menu_settings", "Settings" },
            { "menu_about", "About" },
            { "gain", "Gain" },
            { "no_dev_gen", "No SDRplay device found. Install the SDRplay API and connect the device." },
            { "hint_rtl", "No RTL-SDR device found. Plug one in, install the WinUSB driver with Zadig and press Refresh." },
            { "found_devices", "  |  found {0} device(s)" },
            { "enum_fail", "Device listing failed: " },
            { "stopped", "Stopped" },
            { "select_device", "Select a device first." },
            { "running", "Running" },
            { "settings_title", "Settings" },
            { "language", "Language" },
            { "ok", "OK" },
            { "cancel", "Cancel" },
            { "about_title", "About Scope View" },
            { "scope", "Audio spectrum / waterfall" },
            { "audio_rate", "Audio rate" },
            { "zoom", "Zoom" },
            { "align_peak", "Align peak" },
            { "center", "Centre" },
            { "peak", "Peak" },
        };

        /// <summary>
        /// Starts as "zh", so T returns Chinese until Language is set to "en".
        /// </summary>
        private static string _language = "zh";

        /// <summary>Raised after the language changes.</summary>
        public static event EventHandler Changed;

        /// <summary>"zh" or "en".</summary>
        public static string Language
        {
            get { return _language; }
            set
            {
                // Any value other than exactly "en" becomes "zh", including null, an upper-case
                // "EN" or an unknown code.
                string v = value == "en" ? "en" : "zh";
                // Setting the current language again returns here without raising Changed, so
                // listeners do not relabel for nothing.
                if (v == _language) return;
                _language = v;
                // Copying the handler to a local before the null test means a listener removed in
                // between cannot leave a null to call. The sender is null because the class is
                // static.
                EventHandler h = Changed;
                if (h != null) h(null, EventArgs.Empty);
            }
        }

        /// <summary>The text of key in the current language; an unknown key gives the key itself.</summary>
        public static string T(string key)
        {
            string text;
            // Picks the table from the current language on every call, so texts read after a
            // change come out in the new language; T("nope") returns "nope".
            return (_language == "en" ? En : Zh).TryGetValue(key, out text) ? text : key;
        }
    }
}
