/*
 * Forms the JSON body of a check operation, adding operation type, positions, modifiers, payments
 * and customer fields to those inherited from ZXReportRequest. JsonIgnore properties hold
 * in-process state such as order, cheque, refund and flow, and are never written or read.
 */
using Newtonsoft.Json;
using System;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto
{
    internal record CheckRequest : ZXReportRequest
    {
        [JsonProperty("OperationType")]
        public EnumCheckOperationType OperationType { get; set; }

        [JsonProperty("Positions")]
        public System.Collections.Generic.List<CheckRequestPosition> Positions { get; set; }

        [JsonProperty("TicketModifiers")]
        public System.Collections.Generic.List<CheckRequestTicketModifier> TicketModifiers { get; set; }

        /// <summary>
        /// A HashSet keeps payments equal under CheckRequestPayment's equality only once, and is
        /// written as a JSON array.
        /// </summary>
        [JsonProperty("Payments")]
        public System.Collections.Generic.HashSet<CheckRequestPayment> Payments { get; set; }

        /// <summary>
        /// Unlike ReturnBasisDetails, no per-property null handling is set, so serializer settings
        /// decide whether a null change is written.
        /// </summary>
        [JsonProperty("Change")]
        public decimal? Change { get; set; }

        /// <summary>
        /// RoundByPosition is set at construction and stays unless the caller or the JSON sets
        /// another value.
        /// </summary>
        [JsonProperty("RoundType")]
        public EnumRoundType RoundType { get; set; } = EnumRoundType.RoundByPosition;

        [JsonProperty("ExternalCheckNumber")]
        public string ExternalCheckNumber { get; set; }

        [JsonProperty("ExternalOrderNumber")]
        public string ExternalOrderNumber { get; set; }

        [JsonProperty("CustomerEmail")]
        public string CustomerEmail { get; set; }

        [JsonProperty("CustomerPhone")]
        public string CustomerPhone { get; set; }

        [JsonProperty("CustomerXin")]
        public string CustomerXin { get; set; }

        [JsonProperty("ExternalLinkId")]
        public string ExternalLinkId { get; set; }

        /// <summary>
        /// Left out of the JSON when null, so checks without a basis send no block.
        /// </summary>
        [JsonProperty("ReturnBasisDetails", NullValueHandling = NullValueHandling.Ignore)]
        public CheckRequestReturnBasisDetails ReturnBasisDetails { get; set; }

        [JsonIgnore]
        public Guid? OrderId { get; set; }

        [JsonIgnore]
        public Guid? ChequeId { get; set; }

        [JsonIgnore]
        public bool Refund { get; set; }

        [JsonIgnore]
        public Guid? PrepaymentId { get; set; }

        [JsonIgnore]
        public FiscalOperationFlowType? FlowType { get; set; }

        [JsonIgnore]
        public FiscalOperationProcessState? ProcessState { get; set; }

        [JsonIgnore]
        public bool SuppressPrint { get; set; } = false;
    }
}
