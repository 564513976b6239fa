using System;
using System.Windows.Threading;

namespace WelvoVan.Services
{
    /// <summary>
    /// Desacoblador estricte d'Interfície d'Usuari (UI Decoupler) per a playback previews.
    /// Acumula request d'updates i ignora frames/events massencs (scroll de mouse o timer en bucle),
    /// pintant només a la màxima tasa d'refresc de l'usuari (ex: 60Hz).
    /// </summary>
    public sealed class PreviewUpdateThrottler
    {
        private readonly Action _updateCallback;
        private readonly DispatcherTimer _throttleTimer;
        private bool _updatePending;
        private bool _isThrottling;

        public PreviewUpdateThrottler(Action callback, int targetFps = 60)
        {
            _updateCallback = callback ?? throw new ArgumentNullException(nameof(callback));
            _throttleTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                // calculem l'interval en ms segons FPS objectiu
                Interval = TimeSpan.FromMilliseconds(1000.0 / Math.Clamp(targetFps, 15, 360))
            };
            _throttleTimer.Tick += OnThrottleTimerTick;
        }

        /// <summary>
        /// Registra que una actualització d'UI ha de fer-se efectiva. 
        /// Atura la renderització redundant de l'engine intern mitjançant el desacoblament de UI.
        /// </summary>
        public void RequestUpdate()
        {
            // Repeated requests inside one interval collapse into a single callback.
            _updatePending = true;
            // The first request only starts the timer; the callback runs on the next tick, not
            // immediately.
            if (!_isThrottling)
            {
                _isThrottling = true;
                _throttleTimer.Start();
            }
        }

        /// <summary>
        /// Flagar imatge en pausa immediatament sense esperar que el temporitzador expiri.
        /// </summary>
        public void FlushImmediately()
        {
            _throttleTimer.Stop();
            _isThrottling = false;
            // The callback runs only if a request is outstanding, so flushing twice runs it at
            // most once.
            if (_updatePending)
            {
                _updatePending = false;
                _updateCallback();
            }
        }

        private void OnThrottleTimerTick(object? sender, EventArgs e)
        {
            // The timer keeps running while requests continue and stops after one idle tick, so a
            // new burst restarts it.
            if (_updatePending)
            {
                _updatePending = false;
                _updateCallback();
            }
            else
            {
                _throttleTimer.Stop();
                _isThrottling = false;
            }
        }
    }
}
