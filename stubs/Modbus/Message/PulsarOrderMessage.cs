// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the message an
// order's record reads share: the cursor over the records and the step-back switch.
namespace PulsarModbus.Message
{
    /// <summary>
    /// Made by the master on the first record read of an order and passed back on every later one.
    /// </summary>
    public interface IPulsarOrderMessage
    {
        /// <summary>
        /// Set by the caller once a batch held the last record.
        /// </summary>
        bool LastRecord { get; set; }

        DataMessage DataMessageImpl { get; }
    }

    /// <summary>
    /// The cursor of an order's record reads: the index captured on the first call and the next
    /// position to read.
    /// </summary>
    public sealed class DataMessage
    {
        internal DataMessage(int index, int position)
        {
            Index = index;
            Position = position;
            BatchStart = position;
        }

        internal int Index { get; }

        internal int Position { get; private set; }

        internal int BatchStart { get; private set; }

        internal bool Hold { get; private set; }

        /// <summary>
        /// Rewinds to the start of the last batch and holds there, so the next read returns that
        /// batch again without moving on.
        /// </summary>
        public void SetStepBack()
        {
            Position = BatchStart;
            Hold = true;
        }

        /// <summary>
        /// Releases the hold; the next read returns the same batch and moves on.
        /// </summary>
        public void ResetStepBack()
        {
            Hold = false;
        }

        /// <summary>
        /// Records that a batch starting at Position was returned; next is where the following
        /// batch starts unless held.
        /// </summary>
        internal void Take(int next)
        {
            BatchStart = Position;
            if (!Hold)
                Position = next;
        }
    }

    internal sealed class PulsarOrderMessage : IPulsarOrderMessage
    {
        public PulsarOrderMessage(int index, int position)
        {
            DataMessageImpl = new DataMessage(index, position);
        }

        public bool LastRecord { get; set; }

        public DataMessage DataMessageImpl { get; }
    }
}
