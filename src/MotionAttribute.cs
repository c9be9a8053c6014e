using System;

namespace Garretor.Dispenser.TackTimes.Collector
{
    /// <summary>
    /// A step's (enum member's) name and description in one language; one attribute per language.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class MotionAttribute : Attribute
    {
        public string Language { get; }
        public string Name { get; }
        public string Description { get; }

        public MotionAttribute(string language, string name, string description = "")
        {
            Language = language;
            Name = name;
            Description = description;
        }
    }
}
