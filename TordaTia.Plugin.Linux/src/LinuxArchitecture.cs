/*
 * Names two processor architectures, Amd64 and Arm64, with fixed numeric values 0 and 1.
 */
namespace TordaTia.Plugin.Linux;

internal enum LinuxArchitecture
{
    Amd64 = 0,
    Arm64 = 1,
}
