/*
 * A settable record for one icon: its image, the numeric range it applies to, its text, blink
 * flags and an error flag. Clone copies every field shallowly through MemberwiseClone and then
 * gives the copy a fresh InternalId, so a clone never shares the original's identity.
 */
using System;
using DeviceConfigurator.Interfaces;

namespace DeviceConfigurator.Impl.Data.BaseData.Graphic
{
    class IconData : IIconData, IShareableDataModel
    {
        public string Image { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public string Text { get; set; }
        public bool Blinkable { get; set; }
        public bool Blink { get; set; }
        public string Name { get; set; }
        public Guid InternalId { get; set; }
        public bool ErrorIndicator { get; set; }

        public IIconData Clone()
        {
            var clone = (IconData)this.MemberwiseClone();
            clone.InternalId = Guid.NewGuid();
            return clone;
        }
    }
}
