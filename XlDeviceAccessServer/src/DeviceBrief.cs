/*
 * Short device record that pairs a Guid identity with a display name.
 */
using System;

namespace XlDeviceAccess.Contracts
{
    public class DeviceBrief
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
