/*
 * Base for view models: raises PropertyChanged, naming the calling member by default, and assigns
 * backing fields with a notification only on an actual change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorvoTec.App.VistaModelo;

public abstract class ObjetoObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Avisar([CallerMemberName] string? propiedad = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propiedad));

    protected bool Establecer<T>(ref T campo, T valor,
        [CallerMemberName] string? propiedad = null)
    {
        // Equal values, by the type's default comparer, return false and raise no event.
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return false;
        campo = valor;
        Avisar(propiedad);
        return true;
    }
}
