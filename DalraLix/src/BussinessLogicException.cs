/*
 * An exception that carries two enum tags, a reason and a location, so a catcher can tell what
 * kind of failure happened and in which operation; it sets no message.
 */
using System;

namespace DalraLix
{
    public class BussinessLogicException : Exception
    {
        private Reason reason;
        private Location location;

        public BussinessLogicException(Reason r, Location l)
        {
            this.reason = r;
            this.location = l;
        }

        public Reason GetReason
        {
            get { return reason; }
        }

        public Location GetLocation
        {
            get { return location; }
        }

        public enum Reason
        {
            IOERROR,
            INTERNALERROR
        }

        public enum Location
        {
            SETPORTFORWARD_EXE,
            INFOFILE_IO,
            RESETFILE_IO
        }
    }
}
