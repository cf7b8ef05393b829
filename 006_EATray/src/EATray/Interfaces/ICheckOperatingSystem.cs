/*
 * Answers whether the running operating system is at least a given version.
 */
using System;

namespace EATray.Interfaces
{
    public interface ICheckOperatingSystem
    {
        bool AtLeast(Version version);
    }
}
