/*
 * Null-tolerant helpers for walking LINQ to XML trees. Each method except TryElement returns null
 * when its source is null, so lookups can be chained without checks in between, as in
 * element.GetSubElement("a").GetSubElements("b").GetSingleOrDefault(p).GetValue().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JetBrains.Annotations;

namespace Stingray
{
    public static class XElementExtension
    {
        [CanBeNull]
        public static string GetValue(this XElement input) => input?.Value;

        [CanBeNull]
        public static XElement GetSubElement(this XElement element, string id)
        {
            if(element == null) return null;
            return element.Element(id);
        }

        [CanBeNull]
        public static IEnumerable<XElement> GetSubElements(this XElement element, string id)
        {
            if (element == null) return null;
            return element.Elements(id);
        }

        [CanBeNull]
        public static XElement GetSingle(this IEnumerable<XElement> elements, Func<XElement, bool> predicate)
        {
            if(elements == null) return null;
            // The null check only covers the source: Single still throws when no element or more
            // than one element matches.
            return elements.Single(predicate);
        }

        [CanBeNull]
        public static XElement GetSingleOrDefault(this IEnumerable<XElement> elements, Func<XElement, bool> predicate)
        {
            if(elements == null) return null;
            // No match yields null, but several matches still throw.
            return elements.SingleOrDefault(predicate);
        }

        [Pure, NotNull]
        public static XElement TryElement(this XElement element, XName name)
        {
            // A null element throws NullReferenceException here, so both failure cases surface as
            // the same exception type.
            var e = element.Element(name);
            if (e != null) return e;
            throw new NullReferenceException();
        }
    }
}
