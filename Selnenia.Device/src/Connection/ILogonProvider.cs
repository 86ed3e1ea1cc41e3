/*
 * Supplies a sequence of credential strings for a given login name.
 */
using System.Collections.Generic;

namespace Selnenia.Device.Connection
{
    public interface ILogonProvider
    {
        IEnumerable<string> get_credentials(string login_name);
    }
}
