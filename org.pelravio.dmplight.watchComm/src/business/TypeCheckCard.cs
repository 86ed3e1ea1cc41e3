using System;

namespace org.pelravio.dmplight.watchComm.business
{
    /// <summary>
    /// How the watch recognises a card (MemoryFormat.TypeCheck).
    /// </summary>
    public enum TypeCheckCard
    {
    }
}
