/*
 * Exercises the entity helpers against the in-memory server that Crm.Server returns, which holds
 * records and answers the organization service calls. The first test runs an early-bound aceEntity
 * through aceDataContext: it saves and queries the record, sets its state, assigns it, then checks
 * both what the server stored and what the entity's own change history reports. The second test
 * drives the reference extensions for assign and share in both extension and static call form. It
 * then covers the aliased-value and joined-entity readers, attribute diffing with GetChanges, enum
 * descriptions and string limiting.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Xunit;

namespace ace.Crm.Engine.Tests
{
    /// <summary>
    /// Entity helpers: aceEntity with aceDataContext, EntityExtension, EntityReferenceExtension,
    /// EnumExtension and StringExtension on the CRM server stand-in.
    /// </summary>
    public class EntityHelperTests
    {
        /// <summary>An early-bound class as the code generator writes it, on aceEntity.</summary>
        [DataContract]
        [EntityLogicalName("ace_project")]
        public sealed class Project : aceEntity
        {
            /// <summary>
            /// The logical name passed to the base must match the EntityLogicalName attribute, so
            /// that records saved and queried through the context map to ace_project.
            /// </summary>
            public Project() : base("ace_project") { }

            [AttributeLogicalName("ace_name")]
            public string ace_Name
            {
                get { return GetAttributeValue<string>("ace_name"); }
                set
                {
                    SetAttributeValue("ace_name", value);
                    // Reports the change to aceEntity under the property name ace_Name, while the
                    // value itself is stored under the logical name ace_name; the test expects
                    // GetChangesEntity to list ace_name after this setter runs.
                    aceEntity_PropertyChanged(this, new PropertyChangedEventArgs("ace_Name"));
                }
            }
        }

        /// <summary>
        /// High carries a Description and Low does not, so the test can check both the attribute
        /// text and the plain-name result of GetDescription.
        /// </summary>
        private enum Priority
        {
            [Description("Very urgent")]
            High,
            Low
        }

        [Fact]
        public void aceDataContext_SavesAndQueries_aceEntity_SetsStateAndAssigns()
        {
            var server = Crm.Server;
            var other = server.AddUser("Other", "STANDIN\\other");
            var project = new Project { Id = Guid.NewGuid() };
            project["ace_code"] = "P-1";
            // Clears the history after ace_code is set, so that only the ace_Name assignment below
            // counts as a change; ace_code still reaches the server because AddObject saves the
            // whole record.
            project.ResetChangeHistory();
            project.ace_Name = "Apollo";

            using (var data = new aceDataContext(server.CreateService()))
            {
                data.AddObject(project);
                data.SaveChanges();
                Assert.Equal(project.Id, data.CreateQuery<Project>().Where(p => p.ace_Name == "Apollo").Single().Id);
                // The arguments are statecode 1 and statuscode 2, which the joined check below
                // reads back as "1|2".
                project.SetState(data, 1, 2);
                project.Assign(data, new EntityReference("systemuser", other));
            }

            var stored = server.Get("ace_project", project.Id);
            // Expects name, code, state and status in one string, so a single mismatch shows every
            // stored value at once.
            Assert.Equal("Apollo|P-1|1|2", string.Join("|", stored["ace_name"], stored["ace_code"],
                stored.GetAttributeValue<OptionSetValue>("statecode").Value, stored.GetAttributeValue<OptionSetValue>("statuscode").Value));
            Assert.Equal(other, stored.GetAttributeValue<EntityReference>("ownerid").Id);
            // The change entity carries the record id and only ace_name, because the history was
            // reset before ace_Name was set.
            var changes = project.GetChangesEntity();
            Assert.Equal(project.Id, changes.Id);
            Assert.Equal("ace_name", changes.Attributes.Single().Key);
            // The test expects the value from the entity passed in when the caller lacks it, the
            // caller's own value when null is passed, and null when neither entity holds the
            // attribute.
            Assert.Equal("P-1", new Project().GetAttrValue<string>(project, "ace_code"));
            Assert.Equal("P-1", project.GetAttrValue<string>(null, "ace_code"));
            Assert.Null(new Project().GetAttrValue<string>(null, "ace_code"));
        }

        [Fact]
        public void EntityAndReferenceExtensions_EnumAndStringHelpers()
        {
            var server = Crm.Server;
            var service = server.CreateService();
            var user = new EntityReference("systemuser", server.AddUser("Helper", "STANDIN\\helper"));
            var account = new EntityReference("account", server.Add(new Entity("account") { ["name"] = "Shared" }));

            // Assigns, then shares with read access; the two asserts that follow check the owner
            // and the access mask the server recorded for that user.
            account.Assign(service, user);
            account.Share(service, new PrincipalAccess { Principal = user, AccessMask = AccessRights.ReadAccess });
            Assert.Equal(user.Id, server.Get("account", account.Id).GetAttributeValue<EntityReference>("ownerid").Id);
            Assert.Equal(AccessRights.ReadAccess, server.GetAccess(account, user));
            // The same helpers called in static form; the second share asks for WriteAccess, and
            // the test expects GetAccess to return WriteAccess alone rather than the two masks
            // combined.
            EntityReferenceExtension.Assign(account, service, new EntityReference("systemuser", server.CallingUserId));
            EntityReferenceExtension.Share(account, service, new PrincipalAccess { Principal = user, AccessMask = AccessRights.WriteAccess });
            Assert.Equal(server.CallingUserId, server.Get("account", account.Id).GetAttributeValue<EntityReference>("ownerid").Id);
            Assert.Equal(AccessRights.WriteAccess, server.GetAccess(account, user));

            // Simulates a row from a linked query: the joined columns sit under "pc.<attribute>"
            // keys and are wrapped in AliasedValue, while name is a plain attribute.
            var row = new Entity("account") { ["name"] = "A", ["pc.fullname"] = new AliasedValue("contact", "fullname", "Ann"), ["pc.age"] = new AliasedValue("contact", "age", 40) };
            Assert.Equal("Ann", row.Attributes.GetAliasedValue<string>("pc", "fullname"));
            // name is not an AliasedValue, so the aliased reader returns null for it instead of
            // the raw string.
            Assert.Null(row.Attributes.GetAliasedValue("name"));
            // GetJoinedEntity gathers every "pc." value into one entity and unwraps the
            // AliasedValue, which yields "Ann|40".
            Assert.Equal("Ann|40", string.Join("|", row.GetJoinedEntity<Entity>("pc").Attributes.Values));
            // With a column list, only the named joined attributes are copied, so only age is
            // left.
            Assert.Equal("age", row.GetJoinedEntity<Entity>("pc", "age").Attributes.Single().Key);
            // Only attributes whose values differ are returned: name goes from A to B, while x
            // stays 1 on both sides.
            Assert.Equal("name", new Entity { ["name"] = "B", ["x"] = 1 }.GetChanges(new Entity { ["name"] = "A", ["x"] = 1 }).Attributes.Single().Key);
            // When nothing differs the result is null rather than an empty entity.
            Assert.Null(new Entity { ["x"] = 1 }.GetChanges(new Entity { ["x"] = 1 }));

            // Expects the Description text for High and the member name for Low, which has no
            // Description.
            Assert.Equal("Very urgent|Low", Priority.High.GetDescription() + "|" + Priority.Low.GetDescription());
            Assert.Equal("abc", "abcdef".Limit(3));
            // A null string comes back as null, not as an empty string.
            Assert.Null(((string)null).Limit(3));
        }
    }
}
