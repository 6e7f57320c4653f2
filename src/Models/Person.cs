using System.Collections.Generic;

namespace WebexPlugin.Models
{
    /// <summary>
    /// The person behind an attendee.
    /// </summary>
    public class Person
    {
        public List<string> Phones { get; set; }
        public string Email { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
    }
}
