/*
 * Wraps a delegate as an ICommand whose enabled state comes from an optional predicate; callers
 * invoke Revisar when that predicate's inputs change.
 */
using System;
using System.Windows.Input;

namespace TorvoTec.App.VistaModelo;

public sealed class Comando : ICommand
{
    private readonly Action ejecutar;
    private readonly Func<bool>? sePuedeEjecutar;

    public Comando(Action ejecutar, Func<bool>? sePuedeEjecutar = null)
    {
        this.ejecutar = ejecutar;
        this.sePuedeEjecutar = sePuedeEjecutar;
    }

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// No predicate means the command is always enabled, and the parameter is ignored.
    /// </summary>
    public bool CanExecute(object? parametro) => sePuedeEjecutar?.Invoke() ?? true;
    public void Execute(object? parametro) => ejecutar();

    public void Revisar() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
