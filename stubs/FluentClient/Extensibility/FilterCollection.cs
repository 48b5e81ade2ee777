// Stand-in for Pathoschild.Http.FluentClient, written for this project from its callers in 006_Rest, not from its source.
using System.Collections.Generic;

namespace Pathoschild.Http.Client.Extensibility
{
    /// <summary>The filters of a client, run in order.</summary>
    public class FilterCollection : List<IHttpFilter>
    {
        /// <summary>Removes every filter of type <typeparamref name="TFilter"/>.</summary>
        public void Remove<TFilter>()
            where TFilter : IHttpFilter
        {
            this.RemoveAll(filter => filter is TFilter);
        }
    }
}
