/*
 * Ordered, indexable list of HostInfo entries; duplicates and nulls are allowed.
 */
using System.Collections.ObjectModel;

namespace ZentaNor.Login.Contracts.Models
{
    public class HostInfoCollection : Collection<HostInfo>
    {
    }
}
