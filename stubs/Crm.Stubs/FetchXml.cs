// Part of the CRM server stand-in: the server's FetchXml reader and writer. Reads a FetchExpression
// into the QueryExpression (plus aggregate columns) the query engine evaluates, and writes a
// QueryExpression as FetchXml (QueryExpressionToFetchXml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk.Query;

namespace ace.Stubs.Crm
{
    internal static class FetchXml
    {
        private static readonly Dictionary<string, ConditionOperator> Operators = new Dictionary<string, ConditionOperator>
        {
            { "eq", ConditionOperator.Equal }, { "ne", ConditionOperator.NotEqual }, { "neq", ConditionOperator.NotEqual },
            { "in", ConditionOperator.In }, { "not-in", ConditionOperator.NotIn },
            { "null", ConditionOperator.Null }, { "not-null", ConditionOperator.NotNull },
            { "gt", ConditionOperator.GreaterThan }, { "ge", ConditionOperator.GreaterEqual },
            { "lt", ConditionOperator.LessThan }, { "le", ConditionOperator.LessEqual },
            { "like", ConditionOperator.Like }, { "not-like", ConditionOperator.NotLike },
            { "eq-userid", ConditionOperator.EqualUserId }, { "ne-userid", ConditionOperator.NotEqualUserId },
            { "eq-businessid", ConditionOperator.EqualBusinessId },
        };

        /// <summary>Reads the query; aggregates is null unless the fetch has aggregate='true'.</summary>
        public static QueryExpression Parse(string fetchXml, out List<AggregateColumn> aggregates)
        {
            var fetch = XElement.Parse(fetchXml);
            var entity = fetch.Element("entity");
            var query = new QueryExpression((string)entity.Attribute("name")) { ColumnSet = new ColumnSet() };
            query.Distinct = IsTrue(fetch, "distinct");
            query.NoLock = IsTrue(fetch, "no-lock");
            aggregates = IsTrue(fetch, "aggregate") ? new List<AggregateColumn>() : null;

            if (fetch.Attribute("top") != null)
            {
                query.TopCount = (int)fetch.Attribute("top");
            }
            query.PageInfo = new PagingInfo
            {
                Count = (int?)fetch.Attribute("count") ?? 0,
                PageNumber = (int?)fetch.Attribute("page") ?? 0,
                PagingCookie = (string)fetch.Attribute("paging-cookie"),
                ReturnTotalRecordCount = IsTrue(fetch, "returntotalrecordcount")
            };

            int linkCount = 0;
            ReadEntity(entity, null, query.ColumnSet, query.Criteria, query.Orders, query.LinkEntities, query.EntityName, aggregates, ref linkCount);
            return query;
        }

        private static void ReadEntity(XElement element, string alias, ColumnSet columns, FilterExpression criteria,
            ICollection<OrderExpression> orders, ICollection<LinkEntity> links, string entityName, List<AggregateColumn> aggregates, ref int linkCount)
        {
            foreach (var child in element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "all-attributes":
                        columns.AllColumns = true;
                        break;
                    case "attribute":
                        if (aggregates != null)
                        {
                            aggregates.Add(new AggregateColumn
                            {
                                EntityAlias = alias,
                                Attribute = (string)child.Attribute("name"),
                                Alias = (string)child.Attribute("alias"),
                                Function = (string)child.Attribute("aggregate"),
                                GroupBy = IsTrue(child, "groupby"),
                                Distinct = IsTrue(child, "distinct")
                            });
                        }
                        else
                        {
                            columns.AddColumn((string)child.Attribute("name"));
                        }
                        break;
                    case "filter":
                        criteria.AddFilter(ReadFilter(child));
                        break;
                    case "order":
                        orders.Add(new OrderExpression((string)child.Attribute("attribute"),
                            IsTrue(child, "descending") ? OrderType.Descending : OrderType.Ascending, (string)child.Attribute("alias")));
                        break;
                    case "link-entity":
                        var link = new LinkEntity(entityName, (string)child.Attribute("name"), (string)child.Attribute("to"),
                            (string)child.Attribute("from"), (string)child.Attribute("link-type") == "outer" ? JoinOperator.LeftOuter : JoinOperator.Inner);
                        link.EntityAlias = (string)child.Attribute("alias");
                        link.Columns = new ColumnSet();
                        links.Add(link);
                        linkCount++;
                        // Without an alias the server names a link after its entity and its place in the query.
                        ReadEntity(child, link.EntityAlias ?? link.LinkToEntityName + linkCount, link.Columns, link.LinkCriteria,
                            link.Orders, link.LinkEntities, link.LinkToEntityName, aggregates, ref linkCount);
                        break;
                }
            }
        }

        private static FilterExpression ReadFilter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var child in element.Elements())
            {
                if (child.Name.LocalName == "filter")
                {
                    filter.AddFilter(ReadFilter(child));
                }
                else if (child.Name.LocalName == "condition")
                {
                    var name = (string)child.Attribute("operator");
                    ConditionOperator op;
                    // Only the operators in this table are read. Any other FetchXml condition
                    // operator, such as between, on or last-x-days, ends in a fault here, unlike
                    // Dynamics 365, whose FetchXml accepts them.
                    if (!Operators.TryGetValue(name, out op))
                    {
                        throw CrmServer.Fault(-2147220989, "Condition operator " + name + " is not supported by the stand-in");
                    }
                    var condition = new ConditionExpression((string)child.Attribute("attribute"), op)
                    {
                        EntityName = (string)child.Attribute("entityname")
                    };
                    if (child.Attribute("value") != null)
                    {
                        condition.Values.Add((string)child.Attribute("value"));
                    }
                    foreach (var value in child.Elements("value"))
                    {
                        condition.Values.Add(value.Value.Trim());
                    }
                    filter.AddCondition(condition);
                }
            }
            return filter;
        }

        private static bool IsTrue(XElement element, string attribute)
        {
            var value = (string)element.Attribute(attribute);
            return value == "true" || value == "1";
        }

        /// <summary>Writes the query as FetchXml.</summary>
        public static string Write(QueryExpression query)
        {
            var fetch = new XElement("fetch", new XAttribute("mapping", "logical"));
            if (query.Distinct)
            {
                fetch.Add(new XAttribute("distinct", "true"));
            }
            if (query.NoLock)
            {
                fetch.Add(new XAttribute("no-lock", "true"));
            }
            if (query.TopCount.HasValue)
            {
                fetch.Add(new XAttribute("top", query.TopCount.Value));
            }
            if (query.PageInfo != null && query.PageInfo.Count > 0)
            {
                fetch.Add(new XAttribute("count", query.PageInfo.Count), new XAttribute("page", Math.Max(query.PageInfo.PageNumber, 1)));
                if (query.PageInfo.PagingCookie != null)
                {
                    fetch.Add(new XAttribute("paging-cookie", query.PageInfo.PagingCookie));
                }
            }
            var entity = new XElement("entity", new XAttribute("name", query.EntityName));
            WriteEntity(entity, query.ColumnSet, query.Orders, query.Criteria, query.LinkEntities);
            fetch.Add(entity);
            return fetch.ToString(SaveOptions.DisableFormatting);
        }

        private static void WriteEntity(XElement element, ColumnSet columns, IEnumerable<OrderExpression> orders,
            FilterExpression criteria, IEnumerable<LinkEntity> links)
        {
            if (columns != null && columns.AllColumns)
            {
                element.Add(new XElement("all-attributes"));
            }
            else if (columns != null)
            {
                element.Add(columns.Columns.Select(c => new XElement("attribute", new XAttribute("name", c))));
            }
            foreach (var order in orders)
            {
                element.Add(new XElement("order", new XAttribute("attribute", order.AttributeName),
                    new XAttribute("descending", order.OrderType == OrderType.Descending ? "true" : "false")));
            }
            if (criteria != null && (criteria.Conditions.Count > 0 || criteria.Filters.Count > 0))
            {
                element.Add(WriteFilter(criteria));
            }
            foreach (var link in links)
            {
                var linked = new XElement("link-entity", new XAttribute("name", link.LinkToEntityName),
                    new XAttribute("from", link.LinkToAttributeName), new XAttribute("to", link.LinkFromAttributeName),
                    new XAttribute("link-type", link.JoinOperator == JoinOperator.LeftOuter ? "outer" : "inner"));
                if (link.EntityAlias != null)
                {
                    linked.Add(new XAttribute("alias", link.EntityAlias));
                }
                WriteEntity(linked, link.Columns, link.Orders, link.LinkCriteria, link.LinkEntities);
                element.Add(linked);
            }
        }

        private static XElement WriteFilter(FilterExpression filter)
        {
            var element = new XElement("filter", new XAttribute("type", filter.FilterOperator == LogicalOperator.Or ? "or" : "and"));
            foreach (var condition in filter.Conditions)
            {
                var name = Operators.FirstOrDefault(o => o.Value == condition.Operator).Key;
                if (name == null)
                {
                    // Writing has the same limit: a query with an operator outside the table
                    // throws here, whereas the platform's QueryExpressionToFetchXml converts such
                    // operators.
                    throw CrmServer.Fault(-2147220989, "Condition operator " + condition.Operator + " is not supported by the stand-in");
                }
                var written = new XElement("condition", new XAttribute("attribute", condition.AttributeName), new XAttribute("operator", name));
                if (condition.EntityName != null)
                {
                    written.Add(new XAttribute("entityname", condition.EntityName));
                }
                if (condition.Operator == ConditionOperator.In || condition.Operator == ConditionOperator.NotIn)
                {
                    written.Add(condition.Values.Select(v => new XElement("value", Text(v))));
                }
                else if (condition.Values.Count > 0)
                {
                    written.Add(new XAttribute("value", Text(condition.Values[0])));
                }
                element.Add(written);
            }
            element.Add(filter.Filters.Select(WriteFilter));
            return element;
        }

        private static string Text(object value)
        {
            var plain = QueryEvaluator.Normalize(value);
            if (plain is bool)
            {
                return (bool)plain ? "1" : "0";
            }
            if (plain is DateTime)
            {
                return ((DateTime)plain).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(plain, CultureInfo.InvariantCulture);
        }
    }
}
