/*
 * Wraps a FatalSystemError in an exception so that a catch block can read it from Reason.
 */
using System;

namespace com.pelvitia.mc.tool.ui
{
    public class FatalSystemException : Exception
    {
        public FatalSystemError Reason { get; }        
        public FatalSystemException( FatalSystemError e )
        {
            this.Reason = e;
        }
    }
}
