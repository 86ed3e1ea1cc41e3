using System;

namespace org.pelravio.dmplight.watchComm.impl.printpoint
{
    /// <summary>
    /// The sensor a template was taken with; it tells the layout of the template text.
    /// </summary>
    public enum EfingerPrintSensor
    {
        NIT3500 = 1,
        DX400 = 2
    }
}
