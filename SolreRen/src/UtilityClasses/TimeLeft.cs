using System;


namespace SolreRen.UtilityClasses
{
    /// <summary>
    /// Estimates transfer speed from two samples of a running byte count. The remaining time counts
    /// down between speed updates.
    /// </summary>
    public class TimeLeft
    {
        private const int gMinSampleTime = 1; // in secounds
        private const int gBestSampleTime = 30;

        private long gLastBytesPrSec;

        struct SampleInfo
        {
            public long Sample;
            public DateTime SampleTime;
            public bool SampleAdded;
        }

        /// <summary>
        /// The start sample is the first one after a clear, or the next one while it is 0. Every
        /// later AddSample overwrites the end sample.
        /// </summary>
        private SampleInfo gStartSample;
        private SampleInfo gEndSample;

        private DateTime gLastAvrCalculationTime;
        private DateTime gLastTimeLeftGotten;
        private int gLastSecoundsSample;
        private bool gUpdateTimeLeft;

        private TimeSpan gTempTimeSpan;

        private long gAvrSpeedCalculation;

        public TimeLeft()
        {
            gStartSample = new SampleInfo();
            gEndSample = new SampleInfo();
            gLastSecoundsSample = 0;
            gStartSample.SampleAdded = false;
            gEndSample.SampleAdded = false;
            ClearSampleList();
        }

        /// <summary>
        /// Add a new sample for time left calculation
        /// </summary>
        /// <remarks>You will need atleast 1 sample in the list for output to be correct</remarks>
        /// <param name="NewSample">the sample to add, this is often Downloaded to now Ammounts</param>
        public void AddSample(long NewSample)
        {
            // first time sample info; a start of 0 is not ready, so the next sample replaces it
            if (gStartSample.SampleAdded == false || gStartSample.Sample == 0)
            {
                gStartSample.Sample = NewSample;
                gStartSample.SampleTime = DateTime.Now;
                gStartSample.SampleAdded = true;
                return;
            }
            else
            {
                // second adds info
                gEndSample.Sample = NewSample;
                gEndSample.SampleTime = DateTime.Now;
                gEndSample.SampleAdded = true;
                return;
            }
        }

        /// <summary>
        /// Clear the sample list from info
        /// </summary>
        /// <remarks>Only Called by internal functions, though you can clear
        /// It is not nescessary</remarks>
        public void ClearSampleList()
        {
            gEndSample.Sample = Int64.MinValue;

            // Restarts the minimum wait before the next speed calculation.
            gLastAvrCalculationTime = DateTime.Now;
            gStartSample.SampleAdded = false;
            gEndSample.SampleAdded = false;
        }

        /// <summary>
        /// Get the BytesPrSec as a Long
        /// </summary>
        /// <remarks>Because it is a long you will have to format it to Bytes/MiB/KiB etc
        /// You can use 'FormatBytesToString' if you dont need the 
        /// speed to be the remaning time calculator</remarks>
        /// <returns>Speed in Bytes Pr Sec</returns>
        public long GetBytesPrSec()
        {
            if (gEndSample.SampleAdded == true && gStartSample.SampleAdded == true)
            {
                TimeSpan TimePassedSinceLastSampleClear = DateTime.Now - gLastAvrCalculationTime;
                // if we can we will wait a short time before updating the remaning time
                if (TimePassedSinceLastSampleClear.TotalSeconds <= gMinSampleTime)
                {
                    // we are going to fast...
                    return gLastBytesPrSec;
                }
            }
            else
            {
                // we didnt update since last Update, returning last speed
                // (the speed is stored as a member so it survives between calls,
                // if you want the average speed call GetAvrBytesPrSec)
                return gLastBytesPrSec;
            }

            // Seconds are truncated, so a gap under one second keeps the last speed. A sample of 0
            // is treated as not ready. Example: 1,000,000 bytes, then 3,000,000 bytes 4.7 s later,
            // gives SampleTime 4 and 500,000 bytes per second.
            int SampleTime = (int)(gEndSample.SampleTime - gStartSample.SampleTime).TotalSeconds;
            if (gEndSample.Sample == 0 || gStartSample.Sample == 0 || SampleTime == 0)
            {
                return gLastBytesPrSec;
            }

            long RetVal = (gEndSample.Sample - gStartSample.Sample) / SampleTime;

            // For Next
            ClearSampleList();
            gLastBytesPrSec = RetVal;
            gUpdateTimeLeft = true;


            // Moving average weighted 30 to 1 with integer division. From 0, a speed of 3,100
            // gives 100.
            gAvrSpeedCalculation = gBestSampleTime * gAvrSpeedCalculation + RetVal;
            gAvrSpeedCalculation = gAvrSpeedCalculation / (gBestSampleTime+1);

            return gLastBytesPrSec;
        }

        /// <summary>
        /// Returns the moving average kept by GetBytesPrSec. Calling this does not update it.
        /// </summary>
        public long GetAvrBytesPrSec()
        {
            int SampleTime = (int)(gEndSample.SampleTime - gStartSample.SampleTime).TotalSeconds;
            if (SampleTime == 0 || SampleTime <= 1)
            {
                return gAvrSpeedCalculation;
            }

            return gAvrSpeedCalculation;
        }

        /// <summary>
        /// Gets TimeLeft until something finishes
        /// </summary>
        /// <remarks>this is a "decaying funtion", it decays when not updated</remarks>
        /// <param name="BytesLeft">Number of bytes left to trandfer</param>
        /// <returns>the time in formated h:m:s, using the TimeSpan class</returns>
        public TimeSpan GetTimeLeft(long BytesLeft)
        {
            // This call may clear the samples and set gUpdateTimeLeft.
            long Speed = GetBytesPrSec();
            if (Speed == 0)
            {
                return new TimeSpan(0, 0, 0);
            }

            if (gUpdateTimeLeft)
            {
                // Example: 50,000,000 bytes left at 500,000 bytes per second gives 100 s.
                // Convert.ToInt32 throws if the result is above int.MaxValue.
                int CurTimeLeft = (Convert.ToInt32((BytesLeft) / Speed));

                if (CurTimeLeft == 0)
                {
                    // return "we olready done"
                    return new TimeSpan(0, 0, 0);
                }

                if (gLastSecoundsSample != 0)
                {
                    gLastSecoundsSample = 0;
                    gLastSecoundsSample += CurTimeLeft;
                }
                else
                {
                    gLastSecoundsSample = CurTimeLeft;
                }

                // calculate secs
                gTempTimeSpan = new TimeSpan(0, 0, gLastSecoundsSample);
                // The next countdown is measured from this moment.
                gLastTimeLeftGotten = DateTime.Now;

            }
            else
            {
                // as we wont pass the threshold wihle using the old
                // remaning time we calculate the secounds left now twards
                // the NEW time, this is done by using secounds passed since last call
                // and subtracting it from time left
                gTempTimeSpan = (DateTime.Now - gLastTimeLeftGotten);

                // Example: an estimate of 100 s read again 3.4 s later gives 97 s. Only the whole
                // seconds taken off move the reference time on, so frequent calls still count down.
                gLastSecoundsSample -= (int)(gTempTimeSpan.TotalSeconds);
                gLastTimeLeftGotten = gLastTimeLeftGotten.AddSeconds((int)(gTempTimeSpan.TotalSeconds));

                gTempTimeSpan = new TimeSpan(0, 0, gLastSecoundsSample);
            }

            gUpdateTimeLeft = false;

            return gTempTimeSpan;
        }
    }
}
