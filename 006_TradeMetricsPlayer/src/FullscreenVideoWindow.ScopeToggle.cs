/*
 * Toggles the window between all-monitors and single-scope playback, restarting playback at the
 * current position, pause state and speed, or closing the window if that restart fails.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using TradeMetricsApp.Services;

namespace TradeMetricsPlayer;

public partial class FullscreenVideoWindow
{
    private async Task ToggleMonitorScopeAsync()
    {
        MarkInteraction();
        ClearAllDrawings();

        _isAllMonitorsMode = !_isAllMonitorsMode;

        var currentState = await _player.GetPlaybackStateAsync();
        // When the player returns no state, the cached fields are used instead, and a negative
        // position becomes 0 (for example, -1.5 starts at 0).
        var positionSeconds = Math.Max(currentState?.PositionSeconds ?? _positionSeconds, 0);
        var isPaused = currentState?.IsPaused ?? _isPaused;
        var speed = currentState?.Speed ?? _speed;

        var relocated = await StartPlaybackForCurrentScopeAsync(positionSeconds, isPaused, speed);
        if (!relocated)
        {
            Close();
            return;
        }

        UpdateMonitorScopeButtonLabel();
        await RefreshPlaybackStateAsync();
    }
}
