using System;

namespace Brarovo.Front.Api.KaspiQrPlugin
{
    public enum QrState
    {
        /// <summary>
        /// As the first member this is the default value, so an unset payment state reads as
        /// Unknow.
        /// </summary>
        Unknow,
        QrTokenCreated,
        Wait,
        Processed,
        Error
    }

    public enum SbpStatus
    {
        /// <summary>
        /// Zero and default value of the status, before any QR preparation starts.
        /// </summary>
        Unknown,
        QRPreparation,
        QrTokenCreated,
        Wait,
        Processed,
        QRCodeGenerationError,
        Error
    }

    public enum SbpReturnStatus
    {
        Unknown,
        QRPreparation,
        QrTokenCreated,
        CustomerIdentityObtained,
        Completed,
        QRCodeGenerationError,
        Error
    }
    
    public enum QrReturnState
    {
        Unknow,
        QrTokenCreated,
        CustomerIdentityObtained,
        Error
    }
    
    public enum OrderStatusEnum
    {
      NEW,
      PAID,
      CANCELED,
      WAITING
    }

    public interface IStorageItem
    {   
        /// <summary>
        /// Each stored item is tied to the order it belongs to.
        /// </summary>
        Guid orderId { get; set; }
    }
}
