/*
 * Names a capture device and, when it comes from enumeration, carries an ID; devices built from a
 * name alone keep Guid.Empty.
 */
using System;

namespace BelraRio.Media
{
    public class MediaDevice
    {
        public MediaDevice(string name)
        {
            Name = name;
        }

        public MediaDevice(Guid id, string name)
        {
            ID = id;
            Name = name;
        }

        public Guid ID { get; private set; }
        public string Name { get; private set; }
    }
}
