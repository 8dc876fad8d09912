/*
 * Turns an order's records into a grid of 64 BitArrays of 128 bits each and publishes it through
 * DataChanged. An UpdateScreenOrderEvent replaces the watched order. Its current records are
 * unpacked at once, and the order is then executed, with each successful FinishedExecution
 * unpacking its records again. A DropOrdersEvent raises DataChanged with null instead of a grid.
 */
namespace WelriTro_3.ViewModels
{
    using System;
    using System.Collections.Generic;

    using Events;
    using ModbusConnector.Interfaces;

    using global::Prism.Events;
    using global::Prism.Regions;
    using System.Collections;

    public class TabScreenViewModel : WelriTroViewModelBase
    {
        private IOrder _order;

        #region Realized Methods

        #region Public delegate
        public delegate void PreviewDataChanged(IList<BitArray> bits);
        #endregion
        #region Public events
        public event PreviewDataChanged DataChanged;
        #endregion
        #endregion

        public TabScreenViewModel(IRegionManager regionManager, IEventAggregator eventAggregator) : base(regionManager, eventAggregator)
        {
            EventAggregator.GetEvent<UpdateScreenOrderEvent>().Subscribe(UpdateOrder);
            EventAggregator.GetEvent<DropOrdersEvent>().Subscribe(DropOrders);
        }

        private void DropOrders(object obj)
        {
            DataChanged?.Invoke(null);
        }

        private void UpdateOrder(IOrder obj)
        {
            // The previous order is unhooked so that its later completions no longer update the
            // grid.
            if (_order != null)
            {
                _order.FinishedExecution -= _order_FinishedExecution;
            }

            _order = obj;
            UnpackOrder(_order);
            _order.FinishedExecution += _order_FinishedExecution;
            _order.Execute();
            
        }
        private void UnpackOrder(IOrder order)
        {
            // With no records, no event is raised and listeners keep the previous grid.
            if (order.Records.Count == 0) return;
            IList<BitArray> returnVal = new List<BitArray>();
            int recordCount = 0;
            List<List<byte>> eightBitSegments = new List<List<byte>>();
            List<byte> byte8Segment = new List<byte>();
            foreach (var record in order.Records)
            {
                recordCount++;
                foreach (var element in record.Elements)
                {
                    byte8Segment.AddRange(element.RawValue);
                }
                // Each segment holds the raw bytes of two consecutive records. A trailing odd
                // record is never added to eightBitSegments, so its bytes are dropped.
                if (recordCount == 2)
                {
                    recordCount = 0;
                    eightBitSegments.Add(byte8Segment);
                    byte8Segment = new List<byte>();
                }
            }
            // switch bytes and put into bitarrays
            for (int h = 0; h < 64; h++)
            {
                returnVal.Add(new BitArray(128));
            }
            // Segment s fills rows s*8 to s*8+7, and byte b fills column b. For example, byte 3 of
            // segment 1 with value 1 sets only bit 0, so only row 8 gets column 3 set. This fits
            // at most 8 segments of at most 128 bytes each.
            for (int segmentIndex = 0; segmentIndex < eightBitSegments.Count; segmentIndex++)
            {
                var segment = eightBitSegments[segmentIndex];
                for (int byteIndex = 0; byteIndex < segment.Count; byteIndex++)
                {
                    var myByte = segment[byteIndex];
                    BitArray byteBits = new BitArray(new byte[] { myByte });
                    for (int bitIndex = 0; bitIndex < byteBits.Count; bitIndex++)
                    {
                        returnVal[bitIndex + segmentIndex*8].Set(byteIndex, byteBits[bitIndex]);
                    }
                }
            }
            DataChanged?.Invoke(returnVal);
        }

        /// <summary>
        /// A failed execution leaves the last published grid in place.
        /// </summary>
        private void _order_FinishedExecution(IOrder order, bool success)
        {
            if (success) UnpackOrder(order);
        }
    }
}
