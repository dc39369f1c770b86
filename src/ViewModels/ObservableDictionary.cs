/*
 * Wraps a dictionary so that WPF bindings are told when an entry is written. Writes go through the
 * indexer, which raises PropertyChanged. Add, Remove and Clear are blocked at compile time, but
 * only when called through this type; calls through a plain Dictionary reference still reach the
 * base methods and raise nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Tordedex.ViewModels;

/// <summary>
/// A Dictionary that notifies property changes when the indexer is set.
/// </summary>
public sealed class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public new TValue this[TKey key]
    {
        get => base[key];
        set
        {
            base[key] = value;
            // "Item[]" is the property name WPF uses to refresh every indexer binding. It is
            // raised on each set, even when the stored value does not change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    /// <summary>
    /// error: true makes any call through this type fail to compile. The throwing body is reached
    /// only by code that bypasses the compiler check, such as reflection.
    /// </summary>
    [System.Obsolete("Use the indexer — Add does not raise PropertyChanged.", error: true)]
    public new void Add(TKey key, TValue value) => throw new System.NotSupportedException();

    [System.Obsolete("Use the indexer — Remove does not raise PropertyChanged.", error: true)]
    public new bool Remove(TKey key) => throw new System.NotSupportedException();

    [System.Obsolete("Use the indexer — Clear does not raise PropertyChanged.", error: true)]
    public new void Clear() => throw new System.NotSupportedException();
}
