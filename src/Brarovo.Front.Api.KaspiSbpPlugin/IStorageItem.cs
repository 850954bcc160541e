/*
 * Contract that lets ListStorage find and remove stored records by their order id.
 */
using System;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
}
