/*
 * Holds a Guid identifier and two strings, set by the constructor and reassignable later through
 * public setters.
 */
#region Using Directives

using System;

#endregion

namespace SeldeZo.Models
{
    public class TwoLineItem
    {
        #region Properties

        public Guid ID { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Arguments are stored without checks, so null or empty lines pass through as given.
        /// </summary>
        public TwoLineItem(Guid id, string line1, string line2)
        {
            ID = id;
            Line1 = line1;
            Line2 = line2;
        }

        #endregion
    }
}
