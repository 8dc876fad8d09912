using System;

namespace WelriTro_3.Interfaces
{
    /// <summary>
    /// Names a ribbon tab a view brings along. The ribbon region behaviour creates one tab of the
    /// given type, a PSRibbonTabItem with a public parameterless constructor, for each attribute
    /// on the view when the view is first activated.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }
}
