// Stand-in for the BelraRio application framework, the host program that loads this add-in. It exists
// nowhere on these machines, so it is compiled everywhere: the add-in key attribute and the application
// service handed to Initialize, whose members the media code does not call.
using System;

namespace BelraRio.Framework
{
    /// <summary>
    /// Marks a class as the add-in that the host creates for a key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class AddInAttribute : Attribute
    {
        public AddInAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; private set; }
    }

    public interface IAppService
    {
    }
}
