/*
 * Builds a URL string in place: AppendPath and the query-string methods change the stored text and
 * return the same object, so chained calls all edit one instance, which converts implicitly to
 * string.
 */
using System;
using System.Collections.Generic;

namespace ValleVex.Web
{
    public class Url
    {
        private string _value = "";

        //Constructors
        public Url(string value)
        {
            _value = value;
        }

        //Methods
        public static implicit operator string(Url url)
        {
            return url.ToString();
        }

        public override string ToString()
        {
            return _value;
        }

        public Url AppendPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException();
            }
            if (!_value.EndsWith("/") && !path.StartsWith("/"))
            {
                _value += "/";
            }
            _value += path;
            return this; //fluent goodness
        }

        public Url AppendQueryStringParameter(string parameter)
        {
            if (String.IsNullOrWhiteSpace(parameter))
            {
                throw new ArgumentException();
            }
            List<string> parameters = new List<string>();
            parameters.Add(parameter);
            return AppendQueryStringParameters(parameters);
        }

        public Url AppendQueryStringParameters(List<string> parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentException();
            }
            // An empty list leaves the URL unchanged.
            if (parameters.Count > 0)
            {
                // The first parameters start the query with "?", later ones join with "&": "x"
                // plus "a=1" and "b=2" gives "x?a=1&b=2", then "c=3" gives "x?a=1&b=2&c=3"; text
                // already ending in "?" or "&" gets no extra separator.
                if (!_value.Contains("?") && !_value.EndsWith("?"))
                {
                    _value += "?";
                }
                else if (!_value.EndsWith("&") && !_value.EndsWith("?"))
                {
                    _value += "&";
                }
                _value += String.Join("&", parameters);
            }
            return this; //fluent goodness
        }
    }
}
