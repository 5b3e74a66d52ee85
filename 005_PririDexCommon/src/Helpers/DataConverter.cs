/*
 * Turns lists of untyped objects into typed lists, either building a SeltavanItem from each
 * dictionary-shaped element with the account's class manager or casting each element to
 * ExpandoObject. Both methods check the cancellation token once per element and return the items
 * converted so far when it fires.
 */
using PririDex.Common.Identity;
using PririDex.Common.Objects;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Dynamic;

namespace PririDex.Common.Helpers
{
    public abstract class DataConverter
    {
        public static List<SeltavanItem> ConvertToObjectItem(IAccountManagement stateProvider, List<object> dynamicList,
            CancellationToken cancelToken)
        {
            List<SeltavanItem> objectList = new List<SeltavanItem>(dynamicList.Count);
            foreach (var _object in dynamicList)
            {
                if (cancelToken.IsCancellationRequested)
                    break;
                // Elements that are not string-keyed dictionaries are skipped without error, so
                // the result can be shorter than the input.
                if (_object is IDictionary<string, object>)
                {
                    SeltavanItem _objectItem = new SeltavanItem(stateProvider.GetClassManager(),
                        _object as IDictionary<string, object>);
                    objectList.Add(_objectItem);
                }
            }
            return objectList;
        }

        public static List<ExpandoObject> ConvertToExObjects(List<object> dynamicList, CancellationToken cancelToken)
        {
            // This moves elements rather than copying them: each converted element is removed from
            // dynamicList, and decrementing i keeps the index at 0. On completion the input is
            // empty; after a cancellation the unprocessed rest stays in it.
            List<ExpandoObject> objectList = new List<ExpandoObject>();
            for (int i = 0; i < dynamicList.Count; i++)
            {
                // The dynamic conversion is bound at run time, and an element that is not an
                // ExpandoObject makes it throw.
                objectList.Add((dynamic)dynamicList[i]);
                dynamicList.RemoveAt(i--);
                if (cancelToken.IsCancellationRequested)
                    break;
            }
            return objectList;
        }
    }
}
