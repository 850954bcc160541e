/*
 * Defines the request and response shapes exchanged with the Kaspi QR API as JSON through
 * Newtonsoft, plus the plugin's own status enums. Every response derives from BaseResponse, whose
 * string StatusCode decides the outcome: "0" is success, "-999" is a server error, and
 * GetErrorDescription turns other codes into a Russian message for the log. With no enum converter
 * in place, enums are written as integers, so their numeric values carry meaning in saved data.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.KaspiSbpPlugin
{
    /// <summary>
    /// Stored in SbpData files as integers, so renumbering changes the meaning of saved records.
    /// Its numbers do not line up with QrState: Wait and Processed are 3 and 4 here but 2 and 3
    /// there.
    /// </summary>
    public enum SbpStatus
    {
        Unknown = 0,
        QRPreparation = 1,
        QrTokenCreated = 2,
        Wait = 3,
        Processed = 4,
        QRCodeGenerationError = 5,
        Error = 6,
    }
    /// <summary>
    /// Like SbpStatus, saved by number; Completed is 4, and QrReturnState has no matching Completed
    /// value.
    /// </summary>
    public enum SbpReturnStatus
    {
        Unknown = 0,
        QRPreparation = 1,
        QrTokenCreated = 2,
        CustomerIdentityObtained = 3,
        Completed = 4,
        QRCodeGenerationError = 5,
        Error = 6,
    }
    /// <summary>
    /// Body of qr/create; GetQr fills Amount with the order sum and DeviceToken with the trimmed
    /// device token.
    /// </summary>
    public class QrRequest
    {
        public string DeviceToken { set; get; }
        public decimal Amount { set; get; }
    }

    public class QrData 
    {
        public string QrToken { set; get; }
        public string ExpireDate { set; get; }
        public string QrPaymentId { set; get; }

        public string[] PaymentMethods { set; get; }
        public QrPaymentBehaviorOptions QrPaymentBehaviorOptions { set; get; }
    }
   
    public class QrPaymentBehaviorOptions
    {
        public int StatusPollingInterval { set; get; }
        public int QrCodeScanWaitTimeout { set; get; }
        public int PaymentConfirmationTimeout { set;get; }
    }
    public class QrResponse : BaseResponse
    {
        public string Message { set; get; }
        public QrData Data { set; get; }

    }
    /// <summary>
    /// Carries only the id; GetState puts it in the URL path rather than in a body.
    /// </summary>
    public class StateRequest
    {
        public string QrPaymentId { set; get; }
    }
    public class StateReturnRequest
    {
        public string QrReturnId { set; get; }
    }
    public class StateResponse : BaseResponse
    {
        public string Message { set; get; }

        public QrStateData Data { set; get; }
    }

    /// <summary>
    /// Payment status read from payment/status responses; Unknow is the default when the field is
    /// absent.
    /// </summary>
    public enum QrState
    {
        Unknow=0,
        QrTokenCreated=1,
        Wait=2,
        Processed=3,
        Error=4
    }

    public class QrStateData
    {
        public QrState Status { set; get; }
    }

    /// <summary>
    /// Return status read from return/status responses; Unknow is the default when the field is
    /// absent.
    /// </summary>
    public enum QrReturnState
    {
        Unknow = 0,
        QrTokenCreated = 1,
        CustomerIdentityObtained=2,
        Error = 3
    }

    public class StateReturnResponse : BaseResponse
    {
        public string Message { set; get; }

        public QrReturnStateData Data { set; get; }
    }

    public class QrReturnStateData
    {
        public QrReturnState Status { set; get; }
    }

    /// <summary>
    /// Body of return/create; GetReturnQr fills ExternalId with a fresh GUID string.
    /// </summary>
    public class CancelRequest
    {
        public string DeviceToken { set; get; }
        public string ExternalId { set; get; }
    }

    public class OperationsRequest
    {
        public string DeviceToken { set; get; }
        public string QrReturnId { set; get; }
        /// <summary>
        /// A get-only property is still serialized, so every return/operations request asks for
        /// MaxResult 10 and callers cannot change it.
        /// </summary>
        public int MaxResult { get => 10; }
    }
    public class OperationsResponse : BaseResponse
    {
        public string Message { set; get; }
        public OperationData[] Data { set; get; }
    }

    public class OperationData
    {
        public string QrPaymentId { set; get; }
        public string TransactionDate { set; get; }
        /// <summary>
        /// Amounts here are double, while the request types use decimal.
        /// </summary>
        public double Amount { set; get; }
    }

    public class OperationDetailedResponse : BaseResponse
    {
        public OperationDetailedData Data { set; get; }
    }
    public class OperationDetailedData
    {
        public string QrPaymentId { set; get; }
        public string TransactionDate { set; get; }
        public double TotalAmount { set; get; }
        public double AvailableReturnAmount { set; get; }

    }
    public class ReturnRequest
    {
        public string DeviceToken { set; get; }
        public string QrPaymentId { set; get; }
        public string QrReturnId { set; get; }
        public decimal Amount { set; get; }

    }
    public class ReturnResponse : BaseResponse
    {
        public string Message { set; get; }
    }

    public class ReturnData
    {
        public string ReturnOperationId { set; get; }
    }

    public class CancelResponse : BaseResponse
    {
        public string Message { set; get; }
        public QrReturnData Data { set; get; }
    }
    /// <summary>
    /// Data of return/create; QrReturnId is the id that StateReturnRequest later passes to
    /// return/status.
    /// </summary>
    public class QrReturnData
    {
        public string QrToken { set; get; }
        public string ExpireDate { set; get; }
        public string QrReturnId { set; get; }
        public QrReturnBehaviorOptions QrReturnBehaviorOptions { set; get; }

    }
    public class QrReturnBehaviorOptions
    {
        public int QrCodeScanEventPollingInterval { set; get; }
        public int QrCodeScanWaitTimeout { set; get; }
    }

    /// <summary>
    /// The Kaspi data kept with an order in the front: { "Data": { "Qr": QrResponse } }.
    /// </summary>
    public class SbpExternalDataRoot
    {
        public SbpExternalData Data { set; get; }
    }

    public class SbpExternalData
    {
        public QrResponse Qr { set; get; }
    }

    public class DeviceRegisterRequest
    {
        public string DeviceId { set; get; }
        public string TradePointId { set; get; }
    }

    public class DeviceRegisterResponse : BaseResponse
    {
        public string Message { set; get; }
        public DeviceRegisterData Data { set; get; }

    }

    /// <summary>
    /// Holds a token of the kind that every other request sends as DeviceToken, which those
    /// requests read from the device_token setting.
    /// </summary>
    public class DeviceRegisterData
    {
        public string DeviceToken { set; get; }
    }

    public class BaseResponse
    {
        public string StatusCode { set; get; }

        /// <summary>
        /// Returns an empty string when StatusCode is blank or exactly "0". Otherwise it strips
        /// spaces to pick a message and keeps the raw code in the prefix. For example, "- 999"
        /// gives "Ошибка: StatusCode: - 999" followed by the service-unavailable text, while an
        /// unlisted code such as "-7" gives the prefix with an empty message.
        /// </summary>
        public string GetErrorDescription()
        {
            if (string.IsNullOrWhiteSpace(StatusCode) || IsSuccess)
                return "";

            string Message;
            switch (StatusCode?.Replace(" ", ""))
            {
                // Reached only for a code with spaces such as " 0", since a plain "0" has already
                // returned above.
                case "0":
                    Message = "Успешный статус операции";
                    break;
                case "-10000":
                    Message = "Отсутствует сертификат клиента";
                    break;
                case "-1501":
                    Message = "Устройство с заданным идентификатором не найдено";
                    break;
                case "-1502":
                    Message = "Устройство не активно (отключено или удалено)";
                    break;
                case "-1503":
                    Message = "Устройство уже добавлено в другую торговую точку";
                    break;
                case "-1601":
                    Message = "Покупка не найдена";
                    break;
                case "-14000002":
                    Message = "Отсутствуют торговые точки, необходимо создать торговую точку в приложении Kaspi Pay";
                    break;
                case "-99000002":
                    Message = "Торговая точка не найдена";
                    break;
                case "-99000005":
                    Message = "Сумма возврата не может превышать сумму покупки";
                    break;
                case "-99000006":
                    Message = "Ошибка возврата, необходимо попробовать еще раз и при повторении ошибки\r\nобратиться в банк";
                    break;
                case "-99000018":
                    Message = "Торговая точка отключена";
                    break;
                case "-99000026":
                    Message = "Торговая точка не принимает оплату с QR";
                    break;
                case "-99000028":
                    Message = "Указана неверная сумма операции";
                    break;
                case "-99000033":
                    Message = "Нет доступных методов оплаты";
                    break;
                case "-99000001":
                    Message = "Покупка с заданным идентификатором не найдена";
                    break;
                case "-99000003":
                    Message = "Торговая точка покупки не соответствует текущему устройству";
                    break;
                case "-99000011":
                    Message = "Невозможно вернуть покупку (несоответствующий статус покупки)";
                    break;
                case "-99000020":
                    Message = "Частичный возврат невозможен";
                    break;
                // This is the same code IsServerError checks, but that property compares without
                // removing spaces.
                case "-999":
                    Message = "Сервис временно недоступен";
                    break;
                default:
                    Message = "";
                    break;
            }
            return $"Ошибка: StatusCode: {StatusCode} {Message}";
        }

        public bool IsSuccess
        {
            get
            {
                // An exact string match, so " 0" does not count as success.
                return this.StatusCode == "0";
            }
        }

        public bool IsServerError
        {
            get
            {
                return this.StatusCode == "-999";
            }
        }
    }

}
