/*
 * Per-order record persisted through ListStorage, holding the amount, the order status and the
 * latest QR, return and polling responses.
 */
using System;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    public enum OrderStatusEnum
    {
        NEW = 0,
        PAID = 1,
        CANCELED = 2,
        WAITING = 3
    }

    public class SbpData : IStorageItem
    {
        public Guid orderId { set; get; }
        public OrderStatusEnum status { set; get; }
        public bool? processed { set; get; }
        public decimal sum { set; get; }
        public bool fastfood { set; get; }


        public QrResponse response { set; get; }

        public CancelResponse returnResponse { set; get; }

        public StateResponse state { set; get; }

        public StateReturnResponse returnState { set; get; }


        public DateTime? nextRequest { set; get; }

        public int requestsCount { set; get; }

        /// <summary>
        /// True once the order leaves NEW, after more than 20000 requests, or when nextRequest is
        /// more than five days in the past. A null nextRequest never counts as old, because the
        /// lifted comparison with null is false.
        /// </summary>
        public bool isOutdated
        {
            get
            {
                return status != OrderStatusEnum.NEW
                    || nextRequest < DateTime.Now.AddDays(-5)
                    || requestsCount > 20000;
            }
        }

        public SbpStatus? SbpStatus { get; set; }

        public SbpReturnStatus? SbpReturnStatus { get; set; }


    }
}
