/*
 * Attribute that tags one enum field with a single description string, which ToString returns so
 * GetDescription can read it.
 */
using System;
namespace Sytetro.EnumUtility
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class Description_tw : Attribute
    {
        public String Description { get; set; }

        public Description_tw(String Description) => this.Description = Description;

        public override String ToString() => Description.ToString();
    }
}
