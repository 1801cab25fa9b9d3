/*
 * Builds SDK request objects straight from field values, without checking attributes against
 * metadata. AddAttachmentRequest turns a DocumentModel into a CreateRequest for an
 * activitymimeattachment tied to an email, with the file content Base64-encoded into the body.
 * ArchiveRequest maps a flag to the matching ace_document state and status pair in a
 * SetStateRequest.
 */
using ace_document = ace.DocumentList.Engine.DocumentHelper;
using System;
using System.Collections.Generic;

using ace.DocumentList.Engine.Models;
using MSCRM = Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Crm.Sdk.Messages;

namespace ace.DocumentList.Engine.Helper
{
    /// <summary>
    /// 속성 검증 없이 빠르게 요청 객체를 생성한다.
    /// </summary>
    internal static class SimpleRequestBuilder
    {
        /// <summary>
        /// E-Mail첨부를 생성하기 위한 요청 객체를 생성한다.
        /// </summary>
        /// <param name="emailId">이메일 행 GUID</param>
        /// <param name="document">DocumentModel 인스턴스</param>
        /// <returns>활용가능한 CreateRequest 인스턴스</returns>
        public static CreateRequest AddAttachmentRequest(Guid emailId, ace.DocumentList.Engine.Models.DocumentModel document)
        {
            // Null or empty content leaves the body as an empty string rather than null.
            string base64Encoded = "";
            if ((document.Content != null) && (document.Content.Length > 0))
            {
                base64Encoded = Convert.ToBase64String(document.Content);
            }

            MSCRM.Entity entity = new MSCRM.Entity();
            entity.LogicalName = "activitymimeattachment";
            // The attachment is linked to the email through objectid, with objecttypecode naming
            // the same entity.
            entity["objectid"] = new MSCRM.EntityReference("email", emailId);
            entity["objecttypecode"] = "email";
            entity["filename"] = document.FileName;
            entity["mimetype"] = document.MIMEType;
            entity["subject"] = document.DocumentName;
            entity["body"] = base64Encoded;

            foreach (var attr in entity.Attributes)
            {
                if (attr.Key == null)
                {
                    entity.Attributes.Remove(attr);
                }
            }

            CreateRequest retVal = new CreateRequest();
            retVal.Target = entity;

            return retVal;
        }

        public static SetStateRequest ArchiveRequest(Guid? documentId, bool archive)
        {
            SetStateRequest retVal = new SetStateRequest();
            // documentId.Value throws InvalidOperationException when documentId is null, so
            // callers must pass a value.
            retVal.EntityMoniker = new MSCRM.EntityReference("ace_document", documentId.Value);

            // true gives state Inactive with status Archived; false gives state Active with status
            // Active.
            if (archive)
            {
                retVal.State = new MSCRM.OptionSetValue((int)ace_document.ace_documentEnums.ace_document_statecode.Inactive);
                retVal.Status = new MSCRM.OptionSetValue((int)ace_document.ace_documentEnums.ace_document_statuscode.Archived);
            }
            else
            {
                retVal.State = new MSCRM.OptionSetValue((int)ace_document.ace_documentEnums.ace_document_statecode.Active);
                retVal.Status = new MSCRM.OptionSetValue((int)ace_document.ace_documentEnums.ace_document_statuscode.Active);
            }

            return retVal;
        }
    }
}
