using Best.Mobile.Core.Model;
using Best.Mobile.Offline;

namespace Best.Mobile.Core.Services;

/// <summary>The offline store's model of the registered entities.</summary>
public static class OfflineModels
{
    /// <summary>One synced resource per entity: searched by its serial and the text its list rows show,
    /// filled by its Enrich, read in full when it has lines (list rows come without them). Every lookup
    /// field is a foreign key into its resource, so a record made offline is followed by its children.</summary>
    public static SyncModel Build(IEnumerable<EntityDef> entities)
    {
        var defs = entities.ToList();
        var resources = defs.Select(def => new SyncResource
        {
            Remote = def.Remote,
            SearchText = o => Values.Join(" ", Values.Text(o, "serialNumber"), def.RowTitle(o), def.RowSubtitle(o), def.RowTrailing?.Invoke(o)),
            Enrich = def.Enrich,
            FetchDetail = def.HasLines,
        });
        var foreignKeys = new Dictionary<string, string>();
        foreach (var field in defs.SelectMany(d => d.Fields).Where(f => f.LookupResource is not null))
            foreignKeys.TryAdd(field.Name, field.LookupResource!);
        return new SyncModel(resources, foreignKeys);
    }
}
