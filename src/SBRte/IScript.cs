/*
 * Declares an imported COM interface, extending IObject, that exposes a parameter list and an
 * Execute call through fixed dispatch IDs.
 */
namespace SBRte
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The GUID must match the COM interface exactly for type equivalence to bind.
    /// </summary>
    [TypeIdentifier, Guid("0908ECB2-B07F-4D96-9168-D8B85855AAB7"), ComImport]
    public interface IScript : IObject
    {
        IList Params
        {
            [DispId(0xd3)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// The result comes back as a VARIANT, surfaced as object.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(0x191)]
        object Execute();
    }
}
