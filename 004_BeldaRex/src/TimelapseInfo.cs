/*
 * Pairs a description string with a count of seconds, and the constructor stores both values
 * unchanged.
 */
using System;

namespace BeldaRex
{
    public class TimelapseInfo
    {
        public String Description;
        public int NumberOfSeconds;

        public TimelapseInfo(String descrip, int numSecs)
        {
            Description = descrip;
            NumberOfSeconds = numSecs;
        }
    }
}
