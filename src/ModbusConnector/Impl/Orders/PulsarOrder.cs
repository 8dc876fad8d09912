/*
 * Tracks one order run: its type and subtype, its progress, the records collected so far, and its
 * run, pause and finish flags, raising events as these change. Execute starts a run and raises
 * BeginExecution only when Continue was false. CancelExecution just clears Continue; SetFinished
 * or SetCancelled closes the run, flushing any held first batch into Records before raising their
 * events. Records are added under a lock, and RecordsList returns a copy taken under that same
 * lock. PauseIfSet blocks a worker while SetPaused keeps the wait handle reset, and
 * CreateNewRecord builds blank records whose kind follows SubType.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DeviceConfigurator.Enums;
using DeviceConfigurator.Impl.Data.BaseData;
using DeviceConfigurator.Impl.Data.TypeData;
using DeviceConfigurator.Interfaces;
using ModbusConnector.Interfaces;

namespace ModbusConnector.Impl.Orders
{
    public class PulsarOrder : IOrder
    {

        /// <summary>
        /// This lock guards every change to _records made in this class and the copy made in
        /// RecordsList; the Records property hands out the collection without it.
        /// </summary>
        private object _recordsLock = new object();

        public OrderType OrderType { get; private set; }
        public OrderSubType SubType { get; set; }
        /// <summary>
        /// Holds the first batch given to AddRecordsReversed until the order finishes or is
        /// cancelled. It is then appended in the order it was given.
        /// </summary>
        private IEnumerable<IOrderRecord> _firstFrame;

        private int _progress;
        public int Progress
        {

            get { return _progress; }
            set
            {
                // Setting the same progress again raises no event.
                if (_progress.Equals(value))
                    return;

                _progress = value;

                ProgressChanged?.Invoke(this, _progress);

            }
        }

        private ObservableCollection<IOrderRecord> _records;

        private IList<IDeviceData> _dataSource;

        public ObservableCollection<IOrderRecord> Records { get { return _records; } }

        public IList<IOrderRecord> RecordsList()
        {
            var list = new List<IOrderRecord>();

            lock (_recordsLock)
            {
                list.AddRange(_records);
            }

            return list;
        }

        public void AddRecordsReversed(IEnumerable<IOrderRecord> items)
        {
            lock (_recordsLock)
            {
                // Only the first batch is held back, when Records is empty and nothing is held
                // yet; each later batch is appended reversed. Example: batches [a,b] then [c,d]
                // leave Records as [d,c], and after finishing as [d,c,a,b].
                if (_records.Count == 0 && _firstFrame == null)
                {
                    _firstFrame = items;
                }
                else
                {
                    _records.AddRange(items.Reverse());
                }
            }
        }

        public void AddRecords(IEnumerable<IOrderRecord> items)
        {
            lock (_recordsLock)
            {
                _records.AddRange(items);
            }
        }

        public void AddRecord(IOrderRecord item)
        {
            lock (_recordsLock)
            {
                _records.Add(item);
            }
        }



        public event OrderFinished FinishedExecution;
        public event ProgressChangedDelegate ProgressChanged;

        public event OrderCancelled CancelledExecution;
        public event OrderBeginExecution BeginExecution;

        public void SetFinished(bool success)
        {

            // The held batch is flushed before Progress reaches 100 and FinishedExecution fires,
            // so handlers see the full record list.
            ResetFirstFrame();
            Continue = false;

            Finished = true;
            Console.WriteLine($"Order {this.OrderType} has finished");
            Progress = 100;
            FinishedExecution?.Invoke(this, success);
        }

        /// <summary>
        /// Appends the held batch to Records and clears it. With nothing held, it does nothing.
        /// </summary>
        private void ResetFirstFrame(bool cancelled = false)
        {
            if (_firstFrame != null)
            {
                // On cancel, a record from the held batch is dropped when it lies closer in time
                // to the batch's last record than to its first. Example: first at 10:00, last at
                // 12:00; a record at 10:30 is kept and one at 11:30 is dropped. An empty batch
                // has nothing to drop.
                if (cancelled && _firstFrame.Any())
                {
                    var first = _firstFrame.First();
                    var last = _firstFrame.Last();

                    var toRemove = new List<IOrderRecord>();

                    foreach (var record in _firstFrame)
                    {
                        // The batch's first record is always kept.
                        if (record == first)
                            continue;

                        var diffFirst = record.GetDateTime() - first.GetDateTime();
                        var diffLast = record.GetDateTime() - last.GetDateTime();

                        if (diffFirst.Duration() > diffLast.Duration())
                            toRemove.Add(record);
                    }

                    // Removal works on a new list built from the batch, so the sequence the caller
                    // passed in is left unchanged.
                    var newFirst = _firstFrame.ToList();

                    toRemove.ForEach(el => newFirst.Remove(el));

                    _firstFrame = newFirst;


                }

                AddRecords(_firstFrame);
                _firstFrame = null;
            }
        }

        public bool Continue { get; private set; }
        public bool Finished { get; private set; }


        public void CancelExecution()
        {
            // Only the flag changes here; CancelledExecution is raised by SetCancelled.
            Continue = false;
        }

        public void SetCancelled(bool success)
        {
            ResetFirstFrame(true);
            Console.WriteLine($"Order {this.OrderType} was cancelled");
            CancelledExecution?.Invoke(this, success);
        }

        public void Execute()
        {
            // A second call while Continue is still true does nothing and raises no event.
            if (!Continue)
            {
                Continue = true;
                BeginExecution?.Invoke(this);
            }

        }

        //semaphor to pause order
        private readonly EventWaitHandle _pausedSem = new AutoResetEvent(true);


        /// <summary>
        /// The handle starts signaled, so this passes at once until SetPaused resets it. WaitOne
        /// consumes the auto-reset signal and Set restores it, so each waiting caller passes in
        /// turn without leaving the handle closed. While paused, callers block until SetResumed
        /// sets it again.
        /// </summary>
        public void PauseIfSet()
        {
            _pausedSem.WaitOne();
            _pausedSem.Set();
        }

        public bool Paused { get; private set; }

        public ReadOnlyCollection<IDeviceData> DataSource
        {
            // Each read wraps the live list, so later changes to that list show through, but the
            // wrapper itself cannot be modified.
            get { return new ReadOnlyCollection<IDeviceData>(_dataSource); }
        }

        public void SetPaused()
        {
            Paused = true;
            _pausedSem.Reset();

        }

        public void SetResumed()
        {
            Paused = false;
            _pausedSem.Set();

        }




        public PulsarOrder(OrderType orderType, IList<IDeviceData> dataSource)
        {


            OrderType = orderType;
            _records = new ObservableCollection<IOrderRecord>();
            // The list is kept by reference and serves as the template cloned into each chart and
            // event record.
            _dataSource = dataSource;
        }

        public List<PulsarOrderRecord> CreateNewRecord(int count)
        {
            var list = new List<PulsarOrderRecord>();

            for (var i = 0; i < count; i++)
            {
                // Chart, BatteryChart and Events records each get a clone of every data source
                // item. Screen makes an image record and AkkuTest an empty record. Any other
                // subtype adds nothing, so the list can be shorter than count.
                switch (this.SubType)
                {
                    case OrderSubType.Chart:
                    case OrderSubType.BatteryChart:
                    case OrderSubType.Events:
                    {
                        var record = new PulsarOrderRecord();

                        _dataSource.ToList().ForEach(d => record.DataElements.Add(d.Clone()));

                        list.Add(record);
                        break;
                    }

                    case OrderSubType.Screen:
                    {
                        var record = new PulsarOrderImageRecord();
                        list.Add(record);

                            break;
                    }

                    case OrderSubType.AkkuTest:
                    {
                        var record = new PulsarOrderRecord();
                        list.Add(record);
                            break;
                    }
                }


            }

            return list;
        }
    }
}
