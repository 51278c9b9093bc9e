/*
 * Event and timer handlers for the main window that move work raised on other threads onto the UI
 * thread with Dispatcher.Invoke, which blocks the caller until the UI work finishes. They refresh
 * status and aim-feel controls, request profile saves, release held input on exit and trigger
 * the live-view refresh and periodic license refreshes.
 */
using System;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace QuateFen {
    public partial class MainWindow : Window {
        private static readonly long CaptureWarmupTicks = 2_000_000;
        /// <summary>
        /// The four tuning targets that make up the aim-feel group, in this fixed order.
        /// </summary>
        private static readonly TuningTarget[] AimFeelTargets = new[] { TuningTarget.Sensitivity, TuningTarget.Decay, TuningTarget.Smoothing, TuningTarget.AntiDeadzone };
        /// <summary>
        /// Indented output keeps exported profile JSON readable.
        /// </summary>
        private static readonly JsonSerializerOptions ProfileTransferOptions = new JsonSerializerOptions { WriteIndented = true };

        private void OnEngineEnabledChanged(bool isOn) {
            Dispatcher.Invoke(() => {
                UpdateStatusUi(isOn);
                // Sounds play only when the setting is enabled: Asterisk when turning on, Hand
                // when turning off.
                if (_settings.PlayToggleSound) {
                    if (isOn) System.Media.SystemSounds.Asterisk.Play();
                    else System.Media.SystemSounds.Hand.Play();
                }
            });
        }

        private void OnEngineDriverLost(Exception ex) {
            Dispatcher.Invoke(() => ShowDriverMissing(ex));
        }

        private void OnEngineTuningChanged() {
            Dispatcher.Invoke(() => {
                // The UI is synced before the save is requested.
                SyncAimFeelUi();
                RequestProfileSave();
            });
        }

        private void OnApplicationExit(object? sender, EventArgs e) {
            // The null-conditional calls let exit run even when no engine exists.
            _engine?.Keyboard.ClearAll();
            _engine?.Mouse.ClearAllButtons();
        }

        private void OnUiTimerTick(object? sender, EventArgs e) {
            UiTick();
        }

        private async void OnLicenseRefreshTimerTick(object? sender, EventArgs e) {
            await RecheckLicense();
        }
    }
}
