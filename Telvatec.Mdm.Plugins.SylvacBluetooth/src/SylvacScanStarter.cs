using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Telvatec.Common.Logging;

namespace Telvatec.Mdm.Plugins
{
    /// <summary>
    /// Runs Receiver scansends in a fifo pattern in a own seperated thread
    /// </summary>
    public class SylvacScanStarter:IDisposable
    {
        /// <summary>
        /// The worker loop starts as soon as the object is constructed, so StartScan can be called
        /// right away.
        /// </summary>
        private BackgroundWorker worker = new BackgroundWorker();
        private Queue<SylvacBluetoothReceiver> FifoBuffer = new Queue<SylvacBluetoothReceiver>();
        private static Logger _logger = LogManager.GetLogger();
        private SylvacBluetoothReceiver currentReceiver;
        private bool isActive;
        private bool anyReceiverScanning;

        public SylvacScanStarter()
        {
            isActive = true;
            worker.DoWork += CheckFifoBuffer;
            worker.RunWorkerAsync();
        }

        public void StartScan(SylvacBluetoothReceiver receiver)
        {
            // A receiver already waiting is not queued twice, but one that is scanning right now
            // can be queued again. Receivers queue from their own threads while the worker
            // dequeues, so the queue is only touched under its lock.
            lock (FifoBuffer)
            {
                if (!FifoBuffer.Contains(receiver))
                {
                    FifoBuffer.Enqueue(receiver);
                }
            }
        }

        private void CheckFifoBuffer(object sender, DoWorkEventArgs e)
        {
            while (isActive)
            {
                // Only one receiver scans at a time; the next one is taken from the queue only
                // after ScanFinished clears this flag.
                if (!anyReceiverScanning)
                {
                    if (FifoBuffer.Count > 0)
                    {
                        SylvacBluetoothReceiver receiver;
                        lock (FifoBuffer)
                        {
                            receiver = FifoBuffer.Dequeue();
                        }
                        // A faulty or inactive receiver is dropped from the queue here and is not
                        // queued again.
                        if (!receiver.HasError && receiver.IsActive)
                        {
                            anyReceiverScanning = true;
                            _logger.Debug("Scan on Receiver {0}",receiver.Id);
                            currentReceiver = receiver;
                            receiver.ScanFinished += ScanFinished;
                            try
                            {
                                receiver.StartScan();
                            }
                            catch (Exception ex)
                            {
                                // A scan that cannot start is finished at once, so the loop goes
                                // on with the next receiver.
                                _logger.WarningException(ex, "Cannot scan on Receiver {0}", receiver.Id);
                                ScanFinished(receiver);
                            }
                        }
                    }
                }
                // Polls every 10 ms so the loop does not keep a core busy while it waits.
                Thread.Sleep(10);
            }
        }

        private void ScanFinished(SylvacBluetoothReceiver receiver)
        {
            // Ignores finish events from any receiver other than the one this loop started, so a
            // stray event cannot release the lock.
            if (receiver != null && receiver.Equals(currentReceiver))
            {
                _logger.Debug("ScanFinished on Receiver {0}",receiver.Id);
                // Unsubscribes so that the handler is not attached twice when the same receiver is
                // queued again.
                receiver.ScanFinished -= ScanFinished;
                currentReceiver = null;
                anyReceiverScanning = false;
            }
        }

        public void Dispose()
        {
            // Stops the loop on its next pass; a scan already running is not stopped.
            isActive = false;
        }
    }
}
