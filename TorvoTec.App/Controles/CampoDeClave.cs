using System.Windows;
using System.Windows.Controls;

namespace TorvoTec.App.Controles;

/// <summary>Un campo de contraseña: el texto no se ve al escribirlo.</summary>
public class CampoDeClave : UserControl
{
    private readonly PasswordBox _caja = new() { Padding = new Thickness(4, 3, 4, 3) };

    /// <summary>Salta con cada cambio de la contraseña.</summary>
    public event RoutedEventHandler? PasswordChanged;

    public CampoDeClave()
    {
        Content = _caja;
        _caja.PasswordChanged += (_, e) => PasswordChanged?.Invoke(this, e);
    }

    public string Password
    {
        get => _caja.Password;
        set => _caja.Password = value;
    }

    public void Clear() => _caja.Clear();

    /// <summary>Lleva el foco a la caja de la contraseña.</summary>
    public new bool Focus() => _caja.Focus();
}
