/*
 * Measures transfer speed: callers add byte counts through TransferBlock from any thread, and a
 * one-second timer started by StartCalculation folds each second's total into an exponentially
 * smoothed AverageSpeed, which CalculateRemainTime divides by. Seconds with nothing transferred
 * are skipped and leave the average unchanged.
 */
using System;
using Alphaleonis.Win32.Filesystem;
using System.Security.Principal;
using System.Threading;

namespace NorveTor.Runner
{
    public class SpeedCalculator
    {
        private object calLocker = new object();
        private Timer timer;
        private long transferredBlockSize;
        private const long timerSpan = 1000;
        /// <summary>
        /// With a value of 1, every non-empty timer tick produces a speed sample.
        /// </summary>
        private const int MaxAverageBlockCount = 1;
        // The higher of DefaultSmoothingFactor, the speed changes faster.
        private const double SMOOTHING_FACTOR = 0.005;
        private int averageBlockCount = 0;


        public SpeedCalculator(int initAverageSpeed)
        {
            AverageSpeed = initAverageSpeed;
            LastSpeed = initAverageSpeed;
        }

        public int AverageSpeed { get; private set; }

        public int LastSpeed { get; private set; }

        public TimeSpan CalculateRemainTime(long remainingSize)
        {
            // Example: 1,000,000 remaining at 307,200 per second is 3.26, rounded up to 4 seconds.
            float time = (float)remainingSize / (float)AverageSpeed;
            // Round up
            return new TimeSpan(0, 0, (int)Math.Ceiling(time));
        }

        public void StartCalculation()
        {
            // A second call while the timer runs keeps the existing timer.
            if (null == timer)
            {
                timer = new Timer(TimerCallback, null, 0, timerSpan);
            }
        }

        public void TransferBlock(long blockSize)
        {
            lock (calLocker)
            {
                transferredBlockSize += blockSize;
            }
        }

        public void EndCalculation()
        {
            if (null != timer)
            {
                timer.Dispose();
                timer = null;

            }
        }

        private void TimerCallback(object state)
        {
            // It is a timer which schedule to fire every one second. 
            // If nothing was transferred, return.
            lock (calLocker)
            {
                if (transferredBlockSize == 0)
                {
                    return;
                }

                averageBlockCount++;
                if (averageBlockCount == MaxAverageBlockCount)
                {
                    // Example: an average of 307,200 and 1,000,000 in the last second give 0.005 *
                    // 1,000,000 + 0.995 * 307,200 = 310,664.
                    LastSpeed = (int)((double)transferredBlockSize / averageBlockCount);

                    AverageSpeed = (int)(SMOOTHING_FACTOR * LastSpeed + (1 - SMOOTHING_FACTOR) * AverageSpeed);
                    
                    averageBlockCount = 0;
                    transferredBlockSize = 0;
                }
            }
        }
    }
}
