namespace FenvaRia.ApexWatch.Connections
{
    internal sealed partial class BleClient
    {
        /// <summary>
        /// Releases what a connection attempt acquired: notification handlers, characteristics,
        /// services and the device. Runs after every attempt and never throws.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                if (_hrChar != null) _hrChar.ValueChanged -= OnHeartRateChanged;
                if (_hasVitalsService && _statusChar != null) _statusChar.ValueChanged -= OnStatusChanged;
            }
            catch { }
            _hrChar = null;
            _statusChar = null;
            _hasVitalsService = false;
            lock (_services)
            {
                foreach (var service in _services)
                    try { service.Dispose(); } catch { }
                _services.Clear();
            }
            var device = _device;
            _device = null;
            try { device?.Dispose(); } catch { }
        }
    }
}
