/*
 * Result codes carried by response messages; Success is first, so it is the enum's zero value.
 */
namespace Jalbevio.Iris.ClientWrapper
{
    using Jalbevio.Iris.Client.Core;

    public enum IrisResultCode : byte
    {
        Success,
        Failed,
        InvalidArgument,
        MissingArgument,
        MacAddressNotFound
    }
}
