using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WeTube.Core.Download
{
    /// <summary>
    /// Sums the progress of parallel segments for a bound progress bar; Maximum is the segment
    /// count, so each segment reports a value from 0 to 1.
    /// </summary>
    public class ProgressInfo : INotifyPropertyChanged
    {
        private long lastUpdateValueTime = 0;
        // region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                try
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
                catch (System.Exception)
                {
                    
                }
            }
        }

        // random number for merge segment progress id
        private System.Random rnd = new System.Random();

        //lock
        private readonly object syncLock = new object();

        // internal data
        private double _minimum = 0;
        private double _max = 0;
        private double _value = 0;

        // segmented progress values
        private Dictionary<int, double> valuesSegments = new Dictionary<int, double>();

        // request a segment
        public int AddSegment()
        {
            {
                int key = -1;
                lock (syncLock)
                {
                    // Java Random.nextInt(int max) used positive int random
                    key = rnd.Next(int.MaxValue);

                    while (valuesSegments.ContainsKey(key))
                    {
                        // new key
                        key = rnd.Next(int.MaxValue);
                    }

                    // reserve the key
                    valuesSegments[key] = 0;

                    // Each new segment raises Maximum by one.
                    _max = valuesSegments.Count();
                }
                OnPropertyChanged("Maximum");
                OnPropertyChanged("Visible");
                return key;
            }
        }

        // current timestamp in milliseconds :)
        private long GetCurrentTime()
        {
            return System.DateTime.Now.Ticks / System.TimeSpan.TicksPerMillisecond;
        }
        // update segment value of a progress
        public void UpdateProgress(int segmentId, double v)
        {
            try
            {
                lock (syncLock)
                {
                    // A report that arrives after its segment was removed is dropped, so the
                    // segment is not added back.
                    if (!valuesSegments.ContainsKey(segmentId)) return;
                    valuesSegments[segmentId] = v;
                    _value = valuesSegments.Values.Sum();

                    long currentTime = GetCurrentTime();

                    // reduce OnPropertyChanged calls
                    if (currentTime - lastUpdateValueTime > 499)
                    {
                        OnPropertyChanged("Value");
                        OnPropertyChanged("ValueString");
                        lastUpdateValueTime = currentTime;
                    }
                }
                
            }
            catch
            {
                // may fail this time, but may success next progress report
                // consider this critical code. we don't want any exception
            }
        }

        // When this method was called that's mean progress will not need to wait for any update again
        public void RemoveSegment(int segmentId)
        {
            bool ok = false;
            lock (syncLock)
            {
                if (valuesSegments.ContainsKey(segmentId))
                {
                    // Removes the segment's share from the total so Value and Maximum fall
                    // together.
                    _value -= valuesSegments[segmentId];
                    valuesSegments.Remove(segmentId);

                    _max = valuesSegments.Count();

                    Log.d("Progress Max: " + _max.ToString());
                    ok = true;
                }
            }

            if(ok)
            {
                OnPropertyChanged("Visible");
                OnPropertyChanged("ValueString");
                OnPropertyChanged("Value");
                OnPropertyChanged("Maximum");
            }
        }

        #region XAML Binding Support
        public double Minimum
        {
            get { return _minimum; }
            set
            {
                _minimum = value;
                OnPropertyChanged("Minimum");
            }
        }
        public double Maximum
        {
            get { return _max; }
        }
        public double Value
        {
            get { 
                return _value;       
            }
        }
        // always return double between [0, 100]
        public string ValueString
        {
            get {
                // With no segments _max is 0 and this formats NaN instead of a percentage.
                return string.Format("{0:N2}%", 100.0*_value / _max);
            }
        }

        public Visibility Visible
        {
            get
            {
                // Hidden once all segments reach 1, or when there are none.
                if (Maximum > 0 && Value < Maximum)
                {
                    return Visibility.Visible;
                } 
                
                return Visibility.Hidden;
            }
        }

        #endregion
    }
}
