/*
 * Declares the browser IndexedDB database, named SeltavanNewDb at version 1, and exposes its
 * KeyStoreItems store built against this instance.
 */
using BlazorIndexedDbJs;

using Microsoft.JSInterop;


namespace PririDex.Infrastructure.LocalStorage;

public class SeltavanNewDb : IDBDatabase
{
    public KeyStoreItems KeyStoreItems { get; }

    public SeltavanNewDb(IJSRuntime jsRuntime): base(jsRuntime)
    {
        this.Name = "SeltavanNewDb";
        this.Version = 1;

        this.KeyStoreItems = new KeyStoreItems(this);
    }
}
