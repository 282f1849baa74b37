/*
 * Names two processor architectures, x86 and amd64, as enum values.
 */
using System.Net.Http;

namespace SolriTor.Services
{
    public enum PlatformTypes
    {
        x86,
        amd64
    }
}
