// Part of the CRM server stand-in: the server's query engine. Evaluates a QueryExpression (and the
// aggregate columns of a FetchXml query) over the records the server holds: link entities (inner and
// outer) with their criteria and columns, nested filters, orders, distinct, TopCount, paging with a
// paging cookie, and aggregate count with groupby.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace ace.Stubs.Crm
{
    /// <summary>One column of an aggregate FetchXml query.</summary>
    internal class AggregateColumn
    {
        /// <summary>Alias of the link entity the attribute belongs to; null for the root entity.</summary>
        public string EntityAlias;
        public string Attribute;
        public string Alias;
        /// <summary>count or countcolumn; null for a groupby column.</summary>
        public string Function;
        public bool GroupBy;
        public bool Distinct;
    }

    internal class QueryEvaluator
    {
        /// <summary>The server's page size when a query names none.</summary>
        private const int DefaultPageSize = 5000;
        private const string Root = "";

        private readonly CrmServer _server;
        private readonly Guid _userId;
        private readonly List<KeyValuePair<string, LinkEntity>> _links = new List<KeyValuePair<string, LinkEntity>>();
        private string _rootName;

        public QueryEvaluator(CrmServer server, Guid userId)
        {
            _server = server;
            _userId = userId;
        }

        public EntityCollection Evaluate(QueryExpression query, List<AggregateColumn> aggregates)
        {
            _rootName = query.EntityName;
            var rows = _server.Table(query.EntityName).Values
                .Select(e => new Dictionary<string, Entity> { { Root, e } })
                .ToList();
            foreach (var link in query.LinkEntities)
            {
                rows = Join(rows, Root, link);
            }
            rows = rows.Where(r => Matches(query.Criteria, r, Root)).ToList();

            List<Entity> result;
            if (aggregates != null)
            {
                result = Aggregate(query, rows, aggregates);
            }
            else
            {
                result = Order(rows, query.Orders.Select(o => new KeyValuePair<string, OrderExpression>(o.EntityName ?? Root, o))
                        .Concat(_links.SelectMany(l => l.Value.Orders.Select(o => new KeyValuePair<string, OrderExpression>(l.Key, o)))))
                    .Select(r => Project(query, r))
                    .ToList();
                if (query.Distinct)
                {
                    result = result.GroupBy(Key).Select(g => g.First()).ToList();
                }
            }

            var collection = new EntityCollection { EntityName = query.EntityName, TotalRecordCount = -1 };
            var page = query.PageInfo ?? new PagingInfo();
            if (page.ReturnTotalRecordCount)
            {
                collection.TotalRecordCount = result.Count;
            }

            if (query.TopCount.HasValue)
            {
                result = result.Take(query.TopCount.Value).ToList();
            }
            else
            {
                // Paging here goes by page number alone, and any paging cookie sent with the query
                // is ignored. The real server can use the cookie to resume after the last record
                // of the previous page.
                int size = page.Count > 0 ? page.Count : DefaultPageSize;
                int number = Math.Max(page.PageNumber, 1);
                collection.MoreRecords = result.Count > number * size;
                result = result.Skip((number - 1) * size).Take(size).ToList();
                if (result.Count > 0 && aggregates == null)
                {
                    var idName = query.EntityName + "id";
                    collection.PagingCookie = string.Format("<cookie page=\"{0}\"><{1} last=\"{2:B}\" first=\"{3:B}\" /></cookie>",
                        number, idName, result[result.Count - 1].Id, result[0].Id);
                }
            }

            foreach (var entity in result)
            {
                collection.Entities.Add(_server.Output(entity));
            }
            return collection;
        }

        /// <summary>Joins the link entity (and the ones nested in it) to every row.</summary>
        private List<Dictionary<string, Entity>> Join(List<Dictionary<string, Entity>> rows, string parentAlias, LinkEntity link)
        {
            var alias = link.EntityAlias ?? link.LinkToEntityName + (_links.Count + 1);
            _links.Add(new KeyValuePair<string, LinkEntity>(alias, link));
            // Only Inner and LeftOuter joins are evaluated. The real service also accepts other
            // join operators, such as Natural, which give a fault in this stub.
            if (link.JoinOperator != JoinOperator.Inner && link.JoinOperator != JoinOperator.LeftOuter)
            {
                throw CrmServer.Fault(-2147220989, "Join operator " + link.JoinOperator + " is not supported by the stand-in");
            }

            var candidates = _server.Table(link.LinkToEntityName).Values.ToList();
            var joined = new List<Dictionary<string, Entity>>();
            foreach (var row in rows)
            {
                var parent = row[parentAlias];
                var key = parent == null ? null : Get(parent, link.LinkFromAttributeName);
                var found = false;
                foreach (var candidate in candidates)
                {
                    if (key == null || Compare(Get(candidate, link.LinkToAttributeName), key) != 0)
                    {
                        continue;
                    }
                    var next = new Dictionary<string, Entity>(row);
                    next[alias] = candidate;
                    if (Matches(link.LinkCriteria, next, alias))
                    {
                        joined.Add(next);
                        found = true;
                    }
                }
                if (!found && link.JoinOperator == JoinOperator.LeftOuter)
                {
                    var next = new Dictionary<string, Entity>(row);
                    next[alias] = null;
                    joined.Add(next);
                }
            }

            foreach (var nested in link.LinkEntities)
            {
                joined = Join(joined, alias, nested);
            }
            return joined;
        }

        private bool Matches(FilterExpression filter, Dictionary<string, Entity> row, string alias)
        {
            if (filter == null)
            {
                return true;
            }
            var results = filter.Conditions.Select(c => Matches(c, row, alias))
                .Concat(filter.Filters.Select(f => Matches(f, row, alias)));
            return filter.FilterOperator == LogicalOperator.Or
                ? filter.Conditions.Count + filter.Filters.Count == 0 || results.Any(r => r)
                : results.All(r => r);
        }

        private bool Matches(ConditionExpression condition, Dictionary<string, Entity> row, string alias)
        {
            var entity = row[Resolve(row, condition.EntityName, alias)];
            var value = entity == null ? null : Get(entity, condition.AttributeName);
            var values = condition.Values.Select(Sent).ToList();
            switch (condition.Operator)
            {
                case ConditionOperator.Null:
                    return value == null;
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.Equal:
                    return Compare(value, values[0]) == 0;
                case ConditionOperator.NotEqual:
                    return value != null && Compare(value, values[0]) != 0;
                case ConditionOperator.In:
                    return values.Any(v => Compare(value, v) == 0);
                case ConditionOperator.NotIn:
                    return value != null && !values.Any(v => Compare(value, v) == 0);
                case ConditionOperator.GreaterThan:
                    return Compare(value, values[0]) > 0;
                case ConditionOperator.GreaterEqual:
                    return Compare(value, values[0]) >= 0;
                case ConditionOperator.LessThan:
                    return Compare(value, values[0]) < 0;
                case ConditionOperator.LessEqual:
                    return Compare(value, values[0]) <= 0;
                case ConditionOperator.Like:
                    return value is string && Like((string)value, (string)values[0]);
                case ConditionOperator.NotLike:
                    return value is string && !Like((string)value, (string)values[0]);
                case ConditionOperator.EqualUserId:
                    return Compare(value, _userId) == 0;
                case ConditionOperator.NotEqualUserId:
                    return value != null && Compare(value, _userId) != 0;
                case ConditionOperator.EqualBusinessId:
                    return Compare(value, BusinessUnitOfUser()) == 0;
                default:
                    // The real service accepts many more condition operators, such as Between,
                    // BeginsWith and the date operators. In this stub, any operator not listed
                    // above gives a fault.
                    throw CrmServer.Fault(-2147220989, "Condition operator " + condition.Operator + " is not supported by the stand-in");
            }
        }

        private Guid BusinessUnitOfUser()
        {
            Entity user;
            return _server.Table("systemuser").TryGetValue(_userId, out user)
                ? user.GetAttributeValue<EntityReference>("businessunitid").Id
                : Guid.Empty;
        }

        private string Resolve(Dictionary<string, Entity> row, string entityName, string alias)
        {
            if (entityName == null)
            {
                return alias;
            }
            if (row.ContainsKey(entityName))
            {
                return entityName;
            }
            if (entityName == _rootName)
            {
                return Root;
            }
            throw CrmServer.Fault(-2147217149, "No link entity with the alias " + entityName);
        }

        private IEnumerable<Dictionary<string, Entity>> Order(List<Dictionary<string, Entity>> rows, IEnumerable<KeyValuePair<string, OrderExpression>> orders)
        {
            IEnumerable<Dictionary<string, Entity>> ordered = rows;
            foreach (var order in orders.Reverse())
            {
                // Applied last key first: OrderBy is stable, so earlier orders take precedence.
                var alias = order.Key;
                var attribute = order.Value.AttributeName;
                var comparer = Comparer<object>.Create((a, b) => a == null ? (b == null ? 0 : -1) : b == null ? 1 : Compare(a, b) ?? 0);
                Func<Dictionary<string, Entity>, object> key = r =>
                {
                    var e = r[Resolve(r, alias == Root ? null : alias, Root)];
                    return e == null ? null : Get(e, attribute);
                };
                ordered = order.Value.OrderType == OrderType.Descending
                    ? ordered.OrderByDescending(key, comparer).ToList()
                    : ordered.OrderBy(key, comparer).ToList();
            }
            return ordered;
        }

        /// <summary>The selected columns of the row: root attributes, then link columns as AliasedValue.</summary>
        private Entity Project(QueryExpression query, Dictionary<string, Entity> row)
        {
            var source = row[Root];
            var result = new Entity(source.LogicalName) { Id = source.Id };
            var idName = source.LogicalName + "id";
            var columns = query.ColumnSet ?? new ColumnSet();
            foreach (var attribute in source.Attributes)
            {
                if (columns.AllColumns || columns.Columns.Contains(attribute.Key) || (attribute.Key == idName && !query.Distinct))
                {
                    result[attribute.Key] = Copy.Value(attribute.Value);
                }
            }

            foreach (var link in _links)
            {
                var linked = row[link.Key];
                var linkColumns = link.Value.Columns;
                if (linked == null || linkColumns == null)
                {
                    continue;
                }
                foreach (var attribute in linked.Attributes)
                {
                    if (linkColumns.AllColumns || linkColumns.Columns.Contains(attribute.Key))
                    {
                        result[link.Key + "." + attribute.Key] = new AliasedValue(linked.LogicalName, attribute.Key, Copy.Value(attribute.Value));
                    }
                }
            }
            return result;
        }

        private List<Entity> Aggregate(QueryExpression query, List<Dictionary<string, Entity>> rows, List<AggregateColumn> columns)
        {
            Func<Dictionary<string, Entity>, AggregateColumn, object> value = (r, c) =>
            {
                var e = r[c.EntityAlias ?? Root];
                return e == null ? null : Get(e, c.Attribute);
            };
            Func<AggregateColumn, string> entityName = c =>
                c.EntityAlias == null ? query.EntityName : _links.First(l => l.Key == c.EntityAlias).Value.LinkToEntityName;

            var groupColumns = columns.Where(c => c.GroupBy).ToList();
            var groups = rows.GroupBy(r => string.Join("|", groupColumns.Select(c => Key(value(r, c)))));
            var result = new List<Entity>();
            foreach (var group in groups)
            {
                var entity = new Entity(query.EntityName);
                foreach (var column in columns)
                {
                    object aggregated;
                    if (column.GroupBy)
                    {
                        aggregated = Copy.Value(value(group.First(), column));
                    }
                    else if (column.Function == "count" && !column.Distinct)
                    {
                        aggregated = group.Count();
                    }
                    else if (column.Function == "count" || column.Function == "countcolumn")
                    {
                        var present = group.Select(r => value(r, column)).Where(v => v != null);
                        aggregated = column.Distinct ? present.Select(Key).Distinct().Count() : present.Count();
                    }
                    else
                    {
                        // Real FetchXml aggregates also support sum, avg, min and max. This stub
                        // evaluates only count and countcolumn and faults on any other function.
                        throw CrmServer.Fault(-2147220989, "Aggregate " + column.Function + " is not supported by the stand-in");
                    }
                    if (aggregated != null)
                    {
                        entity[column.Alias] = new AliasedValue(entityName(column), column.Attribute, aggregated);
                    }
                }
                result.Add(entity);
            }
            if (groupColumns.Count == 0 && result.Count == 0)
            {
                var empty = new Entity(query.EntityName);
                foreach (var column in columns)
                {
                    empty[column.Alias] = new AliasedValue(entityName(column), column.Attribute, 0);
                }
                result.Add(empty);
            }
            return Order(result.Select(e => new Dictionary<string, Entity> { { Root, e } }).ToList(),
                    query.Orders.Where(o => o.Alias != null).Select(o => new KeyValuePair<string, OrderExpression>(Root, new OrderExpression(o.Alias, o.OrderType))))
                .Select(r => r[Root]).ToList();
        }

        private static object Get(Entity entity, string attribute)
        {
            object value;
            return entity.Attributes.TryGetValue(attribute, out value) ? value : null;
        }

        /// <summary>A text that is equal for equal values, used for distinct and groupby.</summary>
        private static string Key(object value)
        {
            var entity = value as Entity;
            if (entity != null)
            {
                return entity.Id + ":" + string.Join(";", entity.Attributes.OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => a.Key + "=" + Key(a.Value)));
            }
            var normalized = Normalize(value);
            return normalized == null ? "\0"
                : normalized is byte[] ? Convert.ToBase64String((byte[])normalized)
                : Convert.ToString(normalized, CultureInfo.InvariantCulture).ToLowerInvariant();
        }

        /// <summary>The plain value the server compares: a reference's id, an option's or a money's number.</summary>
        internal static object Normalize(object value)
        {
            if (value is EntityReference)
            {
                return ((EntityReference)value).Id;
            }
            if (value is OptionSetValue)
            {
                return ((OptionSetValue)value).Value;
            }
            if (value is Money)
            {
                return ((Money)value).Value;
            }
            if (value is AliasedValue)
            {
                return Normalize(((AliasedValue)value).Value);
            }
            return value;
        }

        /// <summary>A condition value; one of a type that could not be sent to the server gives a fault.</summary>
        private static object Sent(object value)
        {
            var plain = Normalize(value);
            if (plain == null || plain is string || plain is Guid || plain is bool || plain is DateTime || IsNumber(plain))
            {
                return value;
            }
            throw CrmServer.Fault(-2147220970, "A condition value of type " + value.GetType().FullName + " cannot be sent to the server");
        }

        /// <summary>Compares a stored value with a condition value; null is never equal to anything.</summary>
        internal static int? Compare(object stored, object other)
        {
            var a = Normalize(stored);
            var b = Normalize(other);
            if (a == null || b == null)
            {
                return null;
            }
            if (b is string && !(a is string))
            {
                b = Parse((string)b, a);
            }
            if (a is string && b is string)
            {
                return string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
            }
            if (a is bool && !(b is bool))
            {
                b = Convert.ToInt32(b, CultureInfo.InvariantCulture) != 0;
            }
            if (IsNumber(a) && IsNumber(b))
            {
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            }
            if (a.GetType() == b.GetType() && a is IComparable)
            {
                return ((IComparable)a).CompareTo(b);
            }
            return null;
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is long || value is double || value is decimal || value is float;
        }

        /// <summary>Reads a FetchXml value as the type of the stored value.</summary>
        private static object Parse(string text, object like)
        {
            if (like is Guid)
            {
                return Guid.Parse(text);
            }
            if (like is bool)
            {
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (like is DateTime)
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }
            return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>SQL LIKE: % any text, _ one character, [..] a character set; case is ignored.</summary>
        internal static bool Like(string value, string pattern)
        {
            var regex = "^" + Regex.Replace(pattern, @"%|_|\[[^\]]*\]|[^%_\[]+", m =>
                m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value.StartsWith("[") ? m.Value : Regex.Escape(m.Value)) + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
