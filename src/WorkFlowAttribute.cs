using System;

namespace Garretor.Dispenser.TackTimes.Collector
{
    /// <summary>
    /// A workflow enum's name in one language; one attribute per language.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = true)]
    public class WorkFlowAttribute : Attribute
    {
        public string Language { get; }
        public string Name { get; }

        public WorkFlowAttribute(string language, string name)
        {
            Language = language;
            Name = name;
        }
    }
}
