using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// IOrganizationService 형식에 대한 확장 메서드 모음
    /// </summary>
    internal static class OrganizationServiceExtension
    {
        /// <summary>
        /// 전달중인 주어진 요청 객체를 순차적으로 실행하고, 각각의 결과를 반환한다.
        /// </summary>
        /// <param name="crmService">IOrganizationService 인스턴스</param>
        /// <param name="requests">실행하고자 하는 요청 객체</param>
        /// <returns>요청결과collection</returns>
        public static ExecuteMultipleResponse ExecuteMultiple(this IOrganizationService crmService, params OrganizationRequest[] requests)
        {
            // Both public overloads always pass continueOnError true, so one failing request does
            // not stop the rest; per-item faults come back in the response.
            return ExecuteMultipleInternal(crmService, true, requests);
        }

        /// <summary>
        /// 전달중인 주어진 요청 객체를 순차적으로 실행하고, 각각의 결과를 반환한다.
        /// </summary>
        /// <param name="crmService">IOrganizationService 인스턴스</param>
        /// <param name="requests">실행하고자 하는 요청 객체</param>
        /// <returns>요청결과collection</returns>
        public static ExecuteMultipleResponse ExecuteMultiple(this IOrganizationService crmService, IEnumerable<OrganizationRequest> requests)
        {
            return ExecuteMultipleInternal(crmService, true, requests);
        }

        /// <summary>
        /// Returns null when requests is null or empty, so callers must check the result before
        /// reading Responses.
        /// </summary>
        internal static ExecuteMultipleResponse ExecuteMultipleInternal(this IOrganizationService crmService, bool continueOnError, IEnumerable<OrganizationRequest> requests)
        {
            ExecuteMultipleResponse retVal = null;

            if (requests != null)
            {
                // ReturnResponses is true so each result can be matched to its request by index.
                ExecuteMultipleRequest multipleRequest = new ExecuteMultipleRequest() {
                    Settings = new ExecuteMultipleSettings()
                    {
                        ContinueOnError = continueOnError,
                        ReturnResponses = true
                    },
                    Requests = new OrganizationRequestCollection()
                };
                multipleRequest.Requests.AddRange(requests);

                if (multipleRequest.Requests.Count > 0)
                {
                    retVal = (ExecuteMultipleResponse)crmService.Execute(multipleRequest);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Throws the first fault of the batch as FaultException; a null response (no request was
        /// sent) has no fault.
        /// </summary>
        public static void ThrowIfFaulted(this ExecuteMultipleResponse response)
        {
            var faulted = response?.Responses.FirstOrDefault(r => r.Fault != null);
            if (faulted != null)
            {
                throw new FaultException<OrganizationServiceFault>(faulted.Fault, faulted.Fault.Message);
            }
        }

        /// <summary>
        /// 전달중인 주어진 요청 객체를 하나의 트랜잭션으로 실행하고, 각각의 결과를 반환한다.
        /// </summary>
        /// <param name="crmService">IOrganizationService 인스턴스</param>
        /// <param name="requests">실행하고자 하는 요청 객체</param>
        /// <returns>요청결과collection</returns>
        public static IList<OrganizationResponse> ExecuteTransaction(this IOrganizationService crmService, params OrganizationRequest[] requests)
        {
            ExecuteTransactionRequest req = new ExecuteTransactionRequest()
            {
                ReturnResponses = true, //Response객체 List 사용 여부, 처리시간 및 통신용량 이슈
                Requests = new OrganizationRequestCollection()
            };
            // All requests commit or roll back together; a single failure throws the whole call. A
            // null requests array throws inside AddRange.
            req.Requests.AddRange(requests);

            ExecuteTransactionResponse resp = (ExecuteTransactionResponse)crmService.Execute(req);
            return resp.Responses;
        }
    }
}
