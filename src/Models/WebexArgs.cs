/*
 * Plain container of public settings with no validation: three parallel string groups plus package
 * and data strings, and only useApp set by the constructor.
 */
using System.Collections.Generic;

namespace WebexPlugin.Models
{
    public class WebexArgs
    {
        public bool useApp { get; set; }

        public string pat1 { set; get; }
        public string pat2a { set; get; }
        public string pat2b { set; get; }
        public string pat3 { set; get; }

        public string shared1 { set; get; }
        public string shared2a { set; get; }
        public string shared2b { set; get; }
        /// <summary>
        /// Unlike pat3, the third member here is a list; like roaming3, it stays null until a
        /// caller assigns one.
        /// </summary>
        public List<string> shared3 { get; set; }

        public string roaming1 { set; get; }
        public string roaming2a { set; get; }
        public string roaming2b { set; get; }
        public List<string> roaming3 { get; set; }

        public string package { get; set; }

        public string data { get; set; }

        // Constructors
        public WebexArgs()
        {
            useApp = false;
        }
    }
}
