/*
 * Turns model objects into RestSharp request data by reflection. AddToBody builds one JSON object
 * per item from its public properties and attaches the list as a JSON array, and
 * FormatAndAddURLParameters applies the same rules to query-string parameters. Both expand a
 * property named Fields into separate keys, skip null or blank values, and format values with
 * ToRestFormat.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using RestSharp;

namespace Rallero.SDK.DCS2.Core.Utils
{
    internal static class RestExtensions
    {
        internal static void AddToBody(this RestRequest request, List<object> objects)
        {
            JsonArray jsonArray = new JsonArray();
            foreach (object obj in objects)
            {
                JsonObject jsonObj = new JsonObject();

                // Every value is turned into a string, so enums and dates reach the JSON as
                // strings, for example Severity ERROR becomes "ERROR".
                foreach (PropertyInfo propertyInfo in obj.GetType().GetProperties())
                {
                    var name = propertyInfo.Name;
                    var value = propertyInfo.GetValue(obj, null);

                    // Matched by name only: a Fields property must be a Dictionary<string, string>
                    // or the cast throws; its entries become top-level keys, and a null dictionary
                    // adds nothing.
                    if (propertyInfo.Name == "Fields")
                    {

                        Dictionary<string, string> fieldsValue = (Dictionary<string, string>)value;
                        if (fieldsValue != null)
                        {
                            foreach (var key in fieldsValue.Keys)
                            {
                                jsonObj.Add(key, fieldsValue[key]);
                            }

                        }

                    }
                    else if(value != null && !string.IsNullOrWhiteSpace(value.ToString())){
                        // The blank check uses ToString, so an empty or whitespace string is
                        // dropped rather than sent as ""; values inside Fields skip this check.
                        jsonObj.Add(name, value.ToRestFormat());
                    }
                }

                jsonArray.Add(jsonObj);
            }
            // The array is serialized to text only after all items are built, so one failing item
            // stops the whole batch before anything is sent.
            request.AddJsonBody(jsonArray.ToString());

        }


        internal static void FormatAndAddURLParameters(this RestRequest request, object obj)
        {
            foreach (PropertyInfo propertyInfo in obj.GetType().GetProperties())
            {
                var name = propertyInfo.Name;
                var value = propertyInfo.GetValue(obj, null);

                if (propertyInfo.Name == "Fields")
                {
                    Dictionary<string, string> fieldsValue = (Dictionary<string, string>)value;
                    if (fieldsValue != null)
                    {
                        foreach (var key in fieldsValue.Keys)
                        {

                            request.AddParameter(key, fieldsValue[key].ToRestFormat(), ParameterType.QueryString);
                        }

                    }
                }
                else if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                {
                    request.AddParameter(name, value.ToRestFormat(), ParameterType.QueryString);
                }

            }
        }

        internal static string ToRestFormat(this object obj)
        {
            string returnValue = string.Empty;
            // A boxed DateTime? arrives as a plain DateTime, so both take this branch.
            if (Type.GetTypeCode(obj.GetType()) == TypeCode.DateTime)
            {
                // The round-trip "o" format with invariant culture keeps fractional seconds and
                // the kind, so a UtcNow timestamp ends in Z.
                returnValue = ((DateTime)obj).ToString("o", System.Globalization.CultureInfo.InvariantCulture);

            }
            else
            {
                returnValue = obj.ToString();
            }

            return returnValue;
        }

    }

}
