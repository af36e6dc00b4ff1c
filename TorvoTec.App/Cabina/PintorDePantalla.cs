namespace TorvoTec.App.Cabina;

using TorvoTec.Core.Modelo;

/// <summary>Pinta una pantalla del editor sobre un lienzo cuyo lado mayor mide 1920 px.<br/>
/// Las posiciones de las capas van siempre relativas al lienzo.</summary>
public static class PintorDePantalla
{
    /// <summary>Lo que mide el lado mayor del lienzo.</summary>
    public const double AnchoBase = 1920;

    /// <summary>Cuánto miden los botones de compartir (imprimir y escanear).</summary>
    public const double LadoDeBotonDeCompartir = 120;

    /// <summary>A qué distancia del borde de la pantalla se ponen los botones, de lado a lado y de arriba abajo.</summary>
    private const double MargenDeBotones = 56;

    public const double AltoDeLosTextosConIconos = 40;

    public const double HuecoDelSubtituloConIconos = 24;

    public const double HuecoDelSubtitulo = 56;

    /// <summary>La marca con la que se señala el icono de un botón mientras se prepara una impresión.</summary>
    private const string PrintSpinnerTag = "PrintSpinner";

    /// <summary>La versión del diseño a la que se llevan las pantallas de compartir de antes. Ver <see cref="PantallaCompartir.VersionDelDiseno"/>.</summary>
    public const int VersionDelDisenoDeCompartir = 2;

    /// <summary>Cómo se llama la capa del panel oscuro que se pone detrás de los botones laterales; por el nombre se la reconoce.</summary>
    private const string NombreDelPanelLateral = "Panel de compartir";

    /// <summary>Cómo se llama la capa del título del panel lateral; por el nombre se la reconoce.</summary>
    private const string NombreDelTituloDelPanel = "Título de compartir";

    /// <summary>De cuánto es el relleno del panel por su borde, tanto en los lados como arriba y abajo.</summary>
    private const double RellenoDelPanel = 40;

    /// <summary>A qué distancia va un botón del siguiente en el panel lateral.</summary>
    private const double SeparacionDelPanel = 20;

    /// <summary>De cuánto es lo que se deja en blanco entre el título del panel y los botones de compartir.</summary>
    private const double HuecoDelPanel = 28;

    /// <summary>Cuánto mide alto el título del panel.</summary>
    private const double AltoDelTituloDelPanel = 90;

    /// <summary>Lo más alto que llega a ser un botón de compartir en el panel lateral. Si van muchos y el panel es bajo, se encogen, pero no más.</summary>
    private const double AltoMaximoDeBotonDelPanel = 104;

    /// <summary>Cuánto mide de alto el botón Listo dentro del panel lateral.</summary>
    private const double AltoDeListoDelPanel = 112;

    /// <summary>El orden en que van los canales de compartir.</summary>
    private static readonly string[] OrdenDeCanales = { "imprimir", "qr" };

    /// <summary>La medida real del lienzo, según el aspecto y la orientación de la pantalla. El lado mayor mide <see cref="AnchoBase"/>.</summary>
    public static (double Ancho, double Alto) Medidas(PantallaBase pantalla)
    {
        var (anchoDelAspecto, altoDelAspecto) = pantalla.RelacionDeAspecto switch
        {
            "4:3" => (4.0, 3.0),
            "9:16" => (9.0, 16.0),
            "3:4" => (3.0, 4.0),
            _ => (16.0, 9.0),
        };

        double ancho = anchoDelAspecto;
        double alto = altoDelAspecto;

        if (pantalla.Orientacion == Orientacion.Vertical)
        {
            (ancho, alto) = (Math.Min(ancho, alto), Math.Max(ancho, alto));
        }
        else
        {
            (ancho, alto) = (Math.Max(ancho, alto), Math.Min(ancho, alto));
        }

        return ancho >= alto ? (AnchoBase, AnchoBase * alto / ancho) : (AnchoBase * ancho / alto, AnchoBase);
    }

    /// <summary>Pone sobre el lienzo las capas visibles de la pantalla, en su orden, cada una con su recuadro.<br/>
    /// La que va después se dibuja encima.</summary>
    public static void Pintar(System.Windows.Controls.Canvas lienzo, PantallaBase pantalla)
    {
        lienzo.Children.Clear();
        var (ancho, alto) = Medidas(pantalla);
        lienzo.Width = ancho;
        lienzo.Height = alto;

        foreach (var capa in pantalla.Capas.Where(c => c.Visible))
        {
            var visualizacion = Dibujar(capa);
            if (visualizacion is null)
            {
                continue;
            }

            Colocar(visualizacion, capa);
            visualizacion.Tag = capa;
            lienzo.Children.Add(visualizacion);
        }
    }

    /// <summary>Le da su posición y su tamaño a lo que se ha dibujado, según su recuadro. El tamaño no baja de un píxel, que sin eso el marco se perdería al dar cero.</summary>
    public static void Colocar(System.Windows.FrameworkElement elemento, Capa capa)
    {
        System.Windows.Controls.Canvas.SetLeft(elemento, capa.X);
        System.Windows.Controls.Canvas.SetTop(elemento, capa.Y);
        elemento.Width = Math.Max(1, capa.Ancho);
        elemento.Height = Math.Max(1, capa.Alto);
        if (capa.RotacionGrados != 0)
        {
            elemento.RenderTransformOrigin = new(0.5, 0.5);
            elemento.RenderTransform = new System.Windows.Media.RotateTransform(capa.RotacionGrados);
        }
    }

    public static System.Windows.FrameworkElement? Dibujar(Capa capa) => capa switch
    {
        CapaImagen imagen => new System.Windows.Controls.Image
        {
            Source = Cargar(imagen.Ruta),
            Stretch = imagen.Ajuste switch
            {
                "rellenar" => System.Windows.Media.Stretch.UniformToFill,
                "estirar" => System.Windows.Media.Stretch.Fill,
                _ => System.Windows.Media.Stretch.Uniform,
            },
            Opacity = imagen.Opacidad,
        },
        CapaTexto texto => DibujarTexto(texto),
        CapaIconoDeModo icono => DibujarIconoDeModo(icono),
        CapaBotonDeGaleria galeria => DibujarBotonDeGaleria(galeria),
        CapaBotonDeCabina boton => DibujarBotonDeCabina(boton),
        CapaBotonDeCompartir boton => DibujarBotonDeCompartir(boton),
        CapaCodigoQr qr => DibujarCodigoQr(qr),
        CapaFigura figura => figura.Forma switch
        {
            "elipse" or "circulo" => new System.Windows.Shapes.Ellipse { Fill = Pincel(figura.ColorRelleno, System.Windows.Media.Brushes.White), Opacity = figura.Opacidad },
            "redondeado" => new System.Windows.Shapes.Rectangle
            {
                Fill = Pincel(figura.ColorRelleno, System.Windows.Media.Brushes.White),
                RadiusX = figura.RadioEsquinas,
                RadiusY = figura.RadioEsquinas,
                Opacity = figura.Opacidad,
            },
            _ => new System.Windows.Shapes.Rectangle { Fill = Pincel(figura.ColorRelleno, System.Windows.Media.Brushes.White), Opacity = figura.Opacidad },
        },
        _ => null,
    };

    /// <summary>Pinta el texto con su contorno y su sombra, si los lleva.</summary>
    private static System.Windows.FrameworkElement DibujarTexto(CapaTexto texto)
    {
        var tipo = new System.Windows.Media.Typeface(
            TorvoTec.App.Controles.FamiliaDeFuente.De(texto.Fuente),
            System.Windows.FontStyles.Normal,
            texto.Negrita ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            System.Windows.FontStretches.Normal);

        System.Windows.FrameworkElement objetoTexto;
        if (texto is { Trazo.Grosor: > 0 } contorneado)
        {
            // Sin contorno se usa un bloque de texto; con contorno se saca el texto como figura para poder dibujarle
            // la raya por fuera, que el bloque de texto no sabe dibujar.
            var textoFormateado = new System.Windows.Media.FormattedText(
                texto.Texto,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                tipo,
                Math.Max(1, texto.Tamano),
                System.Windows.Media.Brushes.Black,
                1)
            {
                TextAlignment = System.Windows.TextAlignment.Center,
                MaxTextWidth = Math.Max(1, texto.Ancho),
            };
            var figura = new System.Windows.Shapes.Path
            {
                Data = textoFormateado.BuildGeometry(new System.Windows.Point(0, 0)),
                Fill = Pincel(texto.Color, System.Windows.Media.Brushes.White),
                Stroke = Pincel(contorneado.Trazo.Color, System.Windows.Media.Brushes.Black),
                StrokeThickness = contorneado.Trazo.Grosor,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            objetoTexto = new System.Windows.Controls.Grid { Children = { figura } };
        }
        else
        {
            objetoTexto = new System.Windows.Controls.TextBlock
            {
                Text = texto.Texto,
                FontFamily = tipo.FontFamily,
                FontWeight = tipo.Weight,
                FontSize = Math.Max(1, texto.Tamano),
                Foreground = Pincel(texto.Color, System.Windows.Media.Brushes.White),
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            };
        }

        if (texto.Sombra is { Habilitada: true } sombra)
        {
            objetoTexto.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = ((System.Windows.Media.SolidColorBrush)Pincel(sombra.Color, System.Windows.Media.Brushes.Black)).Color,
                Direction = ((sombra.AnguloGrados % 360) + 360) % 360,
                ShadowDepth = sombra.Distancia,
                BlurRadius = sombra.Extension,
                Opacity = 0.85,
            };
        }

        return objetoTexto;
    }

    /// <summary>La imagen del código QR que se le enseña al invitado, ya hecha por el llamador. Si no hay ninguna, se pinta el icono por defecto.</summary>
    public static System.Windows.Media.ImageSource? ImagenQr { get; set; }

    public static TorvoTec.Core.Modelo.TextosDeLaCabina Textos { get; set; } = new();

    public static TorvoTec.Core.Modelo.ModoCaptura ModoMostrado { get; set; } = TorvoTec.Core.Modelo.ModoCaptura.Foto;

    /// <summary>Pone en la capa del título del panel el título final para el invitado, según el modo mostrado.<br/>
    /// La capa se busca por su nombre; si se le cambia, ya no se le pone el título.</summary>
    public static void PonerElTituloFinal(TorvoTec.Core.Modelo.PantallaCompartir compartir)
    {
        var titulo = compartir.Capas.OfType<CapaTexto>().FirstOrDefault(t => t.Nombre == NombreDelTituloDelPanel);
        if (titulo is not null)
        {
            titulo.Texto = Textos.TituloFinalParaElInvitado(ModoMostrado);
        }
    }

    public static string EtiquetaDelModo(TorvoTec.Core.Modelo.ModoCaptura modo) => modo switch
    {
        TorvoTec.Core.Modelo.ModoCaptura.Gif => Textos.Gif,
        TorvoTec.Core.Modelo.ModoCaptura.Boomerang => Textos.Boomerang,
        TorvoTec.Core.Modelo.ModoCaptura.Video => Textos.Video,
        TorvoTec.Core.Modelo.ModoCaptura.Sticker => Textos.Sticker,
        TorvoTec.Core.Modelo.ModoCaptura.Caricatura => Textos.Caricatura,
        TorvoTec.Core.Modelo.ModoCaptura.AiPhoto => Textos.AiPhoto,
        _ => Textos.Foto,
    };

    /// <summary>Los botones de la cabina: Listo, alternar, repetir y, para el resto, el aspa de cancelar.</summary>
    private static System.Windows.FrameworkElement DibujarBotonDeCabina(CapaBotonDeCabina boton)
    {
        switch (boton.Accion)
        {
            case "listo":
                var listo = new System.Windows.Controls.Border { Background = Pincel(boton.ColorFondo, System.Windows.Media.Brushes.LightGray), CornerRadius = new(TorvoTec.App.Controles.Redondeo.ParaAlto(boton.Alto)) };
                listo.Child = new System.Windows.Controls.TextBlock
                {
                    Text = Textos.Listo,
                    FontFamily = new(boton.Fuente),
                    FontSize = Math.Max(8, boton.Alto * 0.42),
                    Foreground = Pincel(boton.ColorTexto, System.Windows.Media.Brushes.Black),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
                return listo;

            case "alternar":
                return DibujarAlternar(boton);

            case "repetir" when EsAlargado(boton):
                return Pastilla(
                    Pincel(boton.ColorFondo, System.Windows.Media.Brushes.Gray),
                    "IconoRepetir", Pincel(boton.ColorTexto, System.Windows.Media.Brushes.White),
                    Textos.RepetirParaElInvitado(ModoMostrado), boton.Alto, boton.Fuente);

            case "repetir":
                return Redondo(
                    Pincel(boton.ColorFondo, System.Windows.Media.Brushes.Gray),
                    "IconoRepetir", Pincel(boton.ColorTexto, System.Windows.Media.Brushes.White),
                    boton.Ancho);
        }

        var raiz = new System.Windows.Controls.Grid { Background = System.Windows.Media.Brushes.Transparent };
        var color = Pincel(boton.ColorTrazo, System.Windows.Media.Brushes.White);
        var marcoSinColor = color is System.Windows.Media.SolidColorBrush { Color.A: 0 };
        var redondo = !marcoSinColor;
        if (redondo)
        {
            // Un círculo oscuro semitransparente con un aro claro, para que se distinga lo que se ve tras él.
            raiz.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Fill = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(179, 42, 44, 45),
                    System.Windows.Media.Color.FromArgb(140, 16, 17, 18),
                    90),
                Stroke = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(140, 255, 255, 255),
                    System.Windows.Media.Color.FromArgb(31, 255, 255, 255),
                    90),
                StrokeThickness = Math.Max(1.5, boton.Ancho / 56),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = Math.Max(10, boton.Ancho * 0.22),
                    ShadowDepth = Math.Max(2, boton.Ancho * 0.04),
                    Direction = 270,
                    Opacity = 0.45,
                },
            });
        }

        // El aspa queda centrada: su recuadro es el del botón, no el de la forma que se vea por fuera.
        var icono = System.Windows.Application.Current?.TryFindResource("IconoAspa") as System.Windows.Media.Geometry;
        if (icono is not null)
        {
            raiz.Children.Add(new System.Windows.Shapes.Path
            {
                Data = icono,
                Stroke = color,
                StrokeThickness = redondo ? Math.Max(2.5, boton.Ancho * 0.03) : boton.Grosor,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Fill = System.Windows.Media.Brushes.Transparent,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new(Math.Max(4, boton.Ancho * (redondo ? 0.34 : 0.15))),
            });
        }

        return raiz;
    }

    /// <summary>El botón de cambiar entre impresión y GIF, con un lado para cada uno.<br/>
    /// Se pinta con el lado de la impresión marcado.</summary>
    private static System.Windows.Controls.Border DibujarAlternar(CapaBotonDeCabina boton)
    {
        var lado = Math.Max(1, Math.Min(boton.Alto, boton.Ancho * 0.3));
        var margenInterior = Math.Max(2, lado * 0.08);
        var familia = new System.Windows.Media.FontFamily(boton.Fuente);
        var raiz = new System.Windows.Controls.Grid();
        raiz.ColumnDefinitions.Add(new());
        raiz.ColumnDefinitions.Add(new());

        for (var columna = 0; columna < 2; columna++)
        {
            var etiqueta = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new(lado * 0.18, 0, lado * 0.18, 0) };
            etiqueta.Children.Add(new Material.Icons.WPF.MaterialIcon
            {
                Kind = columna == 0 ? Material.Icons.MaterialIconKind.Printer : Material.Icons.MaterialIconKind.ImageMultiple,
                Width = lado * 0.34,
                Height = lado * 0.34,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            etiqueta.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = columna == 0 ? Textos.Impresion : "GIF",
                FontFamily = familia,
                FontSize = Math.Max(8, lado * 0.26),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new(lado * 0.08, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            // Cada lado va dentro de su propio fondo redondeado, que es el que se enciende al marcarlo.
            var fondo = new System.Windows.Controls.Border
            {
                CornerRadius = new(Math.Max(2, TorvoTec.App.Controles.Redondeo.ParaAlto(lado) - margenInterior)),
                Child = new System.Windows.Controls.Viewbox { Child = etiqueta, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly },
            };
            System.Windows.Controls.Grid.SetColumn(fondo, columna);
            raiz.Children.Add(fondo);
        }

        var raizMarcable = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.Transparent, Tag = boton };
        raizMarcable.Child = new System.Windows.Controls.Border
        {
            Height = lado,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Padding = new(margenInterior),
            CornerRadius = new(TorvoTec.App.Controles.Redondeo.ParaAlto(lado)),
            Background = Pincel(boton.ColorFondo, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 58, 59))),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255)),
            BorderThickness = new(1),
            Child = raiz,
        };
        MarcarAlternar(raizMarcable, false);
        return raizMarcable;
    }

    /// <summary>Le marca al botón de alternar cuál de las dos cosas es la que está puesta: la impresión o el GIF.</summary>
    public static void MarcarAlternar(System.Windows.Controls.Border recuadro, bool gifActivo)
    {
        if (recuadro?.Tag is not CapaBotonDeCabina boton ||
            recuadro.Child is not System.Windows.Controls.Border fondo ||
            fondo.Child is not System.Windows.Controls.Grid raiz)
        {
            return;
        }

        var colorEncendido = Pincel(boton.ColorTrazo, System.Windows.Media.Brushes.White);

        // Un trazo transparente se toma como blanco, para que el lado encendido se vea.
        if (colorEncendido is System.Windows.Media.SolidColorBrush { Color.A: 0 })
        {
            colorEncendido = System.Windows.Media.Brushes.White;
        }

        var colorApagado = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 32, 33));
        var colorApagadoTexto = Pincel(boton.ColorTexto, System.Windows.Media.Brushes.White);

        foreach (var lado in raiz.Children.OfType<System.Windows.Controls.Border>())
        {
            var encendido = System.Windows.Controls.Grid.GetColumn(lado) == (gifActivo ? 1 : 0);
            lado.Background = encendido ? colorEncendido : System.Windows.Media.Brushes.Transparent;

            if (lado.Child is not System.Windows.Controls.Viewbox { Child: System.Windows.Controls.StackPanel etiqueta })
            {
                continue;
            }

            var colorTexto = encendido ? colorApagado : colorApagadoTexto;
            foreach (var hijo in etiqueta.Children)
            {
                if (hijo is System.Windows.Controls.TextBlock texto)
                {
                    texto.Foreground = colorTexto;
                }
                else if (hijo is Material.Icons.WPF.MaterialIcon icono)
                {
                    icono.Foreground = colorTexto;
                }
            }

            etiqueta.Opacity = encendido ? 1 : 0.75;
        }
    }

    /// <summary>El hueco de una foto: su número centrado sobre un marco redondeado y semitransparente.</summary>
    public static System.Windows.Controls.Border HuecoDeFoto(int numero) => new()
    {
        Width = 210,
        Height = 140,
        Margin = new(8, 0, 8, 0),
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 20, 21, 22)),
        BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(89, 255, 255, 255)),
        BorderThickness = new(1.5),
        CornerRadius = new(16),
        Child = new System.Windows.Controls.TextBlock
        {
            Text = numero.ToString(),
            FontSize = 34,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 255, 255, 255)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        },
    };

    /// <summary>La llamada de la pantalla de empezar: una cámara dentro de un círculo, con un halo detrás.</summary>
    public static System.Windows.Controls.Grid LlamadaAEmpezar(System.Windows.Media.Brush relleno, System.Windows.Media.Brush icono, double lado)
    {
        var rejilla = new System.Windows.Controls.Grid { Width = lado, Height = lado };

        // El halo de detrás, un poco mayor y casi transparente, y por encima el círculo con la sombra.
        rejilla.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = relleno,
            Opacity = 0.22,
            RenderTransformOrigin = new(0.5, 0.5),
            RenderTransform = new System.Windows.Media.ScaleTransform(1.2, 1.2),
        });
        rejilla.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = relleno,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = lado * 0.25,
                ShadowDepth = lado * 0.03,
                Direction = 270,
                Opacity = 0.45,
            },
        });
        rejilla.Children.Add(new Material.Icons.WPF.MaterialIcon
        {
            Kind = Material.Icons.MaterialIconKind.CameraOutline,
            Foreground = icono,
            Width = lado * 0.4,
            Height = lado * 0.4,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        return rejilla;
    }

    /// <summary>Un botón de compartir: en píldora si es alargado; si no, redondo y, si se pide, con su texto debajo.</summary>
    private static System.Windows.FrameworkElement DibujarBotonDeCompartir(CapaBotonDeCompartir boton)
    {
        var (icono, texto) = boton.Canal == "imprimir"
            ? ("IconoImprimir", Textos.Imprimir)
            : ("IconoEscanear", Textos.EscanearQr);

        if (EsAlargado(boton))
        {
            return Pastilla(
                Pincel(boton.ColorFondo, System.Windows.Media.Brushes.Orange),
                icono,
                Pincel(boton.ColorIcono, System.Windows.Media.Brushes.White),
                texto, boton.Alto, boton.Fuente);
        }

        var circulo = Redondo(
            Pincel(boton.ColorFondo, System.Windows.Media.Brushes.Orange),
            icono,
            Pincel(boton.ColorIcono, System.Windows.Media.Brushes.White),
            boton.Ancho);

        if (!boton.MostrarEtiqueta)
        {
            return circulo;
        }

        var rejilla = new System.Windows.Controls.Grid();
        rejilla.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rejilla.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        circulo.Width = Math.Max(1, boton.Ancho);
        circulo.Height = Math.Max(1, boton.Ancho);
        circulo.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        rejilla.Children.Add(circulo);

        var subtitulo = new System.Windows.Controls.TextBlock
        {
            Text = texto,
            FontFamily = new(boton.Fuente),
            FontSize = Math.Max(1, boton.TamanoTexto),
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Pincel(boton.ColorTexto, System.Windows.Media.Brushes.White),
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new(0, boton.TamanoTexto * 0.3, 0, 0),
        };
        System.Windows.Controls.Grid.SetRow(subtitulo, 1);
        rejilla.Children.Add(subtitulo);

        return rejilla;
    }

    /// <summary>Le pone a un botón de imprimir la fase en la que está la impresión: el texto de la fase, el icono mientras no se imprime,<br/>
    /// un indicador que gira mientras se imprime y una marca al acabar, del color del trazo del icono.</summary>
    public static void PaintPrintPhase(System.Windows.FrameworkElement button, PrintButtonPhase phase, int? percent = null)
    {
        var text = Textos.PrintButtonText(phase, percent);
        foreach (var tb in LogicalDescendants(button).OfType<System.Windows.Controls.TextBlock>())
        {
            tb.Text = text;
        }

        var path = LogicalDescendants(button).OfType<System.Windows.Shapes.Path>().FirstOrDefault();
        if (path?.Parent is not System.Windows.Controls.Panel panel)
        {
            return;
        }

        var spinner = panel.Children.OfType<Material.Icons.WPF.MaterialIcon>()
            .FirstOrDefault(m => object.Equals(m.Tag, PrintSpinnerTag));
        if (spinner is null)
        {
            spinner = new Material.Icons.WPF.MaterialIcon
            {
                Tag = PrintSpinnerTag,
                Foreground = path.Stroke,
                Width = path.Width,
                Height = path.Height,
                Margin = path.Margin,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                RenderTransformOrigin = new(0.5, 0.5),
                RenderTransform = new System.Windows.Media.RotateTransform(),
            };
            panel.Children.Insert(panel.Children.IndexOf(path) + 1, spinner);
        }

        path.Visibility = phase == PrintButtonPhase.Idle ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        spinner.Visibility = phase == PrintButtonPhase.Idle ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        spinner.Kind = phase == PrintButtonPhase.Printing ? Material.Icons.MaterialIconKind.Check : Material.Icons.MaterialIconKind.Loading;

        // El giro solo se arranca o se para cuando cambia: gira mientras se envía a la impresora.
        var giro = (System.Windows.Media.RotateTransform)spinner.RenderTransform;
        var gira = phase == PrintButtonPhase.Sending;
        if (gira != giro.HasAnimatedProperties)
        {
            giro.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, gira
                ? new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever }
                : null);
        }
    }

    /// <summary>El árbol lógico que cuelga de un elemento: hijos y los hijos de estos.</summary>
    private static IEnumerable<System.Windows.DependencyObject> LogicalDescendants(System.Windows.DependencyObject parent)
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent).OfType<System.Windows.DependencyObject>())
        {
            yield return child;
            foreach (var descendant in LogicalDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>Si la capa es al menos el doble de ancha que de alta.</summary>
    private static bool EsAlargado(Capa capa) => capa.Ancho >= capa.Alto * 2;

    /// <summary>Un botón en forma de píldora: fondo redondeado según el alto, con el icono delante del texto.</summary>
    private static System.Windows.Controls.Border Pastilla(
        System.Windows.Media.Brush fondo,
        string claveDeIcono,
        System.Windows.Media.Brush primerPlano,
        string texto,
        double alto,
        string fuente)
    {
        var icono = System.Windows.Application.Current?.TryFindResource(claveDeIcono) as System.Windows.Media.Geometry;
        var recuadro = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (icono is not null)
        {
            recuadro.Children.Add(new System.Windows.Shapes.Path
            {
                Data = icono,
                Stroke = primerPlano,
                StrokeThickness = Math.Max(1.2, alto / 40),
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Fill = System.Windows.Media.Brushes.Transparent,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = alto * 0.42,
                Height = alto * 0.42,
                Margin = new(0, 0, alto * 0.2, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
        }
        recuadro.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = texto,
            FontFamily = TorvoTec.App.Controles.FamiliaDeFuente.De(fuente),
            FontSize = Math.Max(8, alto * 0.32),
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = primerPlano,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });

        return new()
        {
            Background = fondo,
            CornerRadius = new(TorvoTec.App.Controles.Redondeo.ParaAlto(alto)),
            Child = new System.Windows.Controls.Viewbox
            {
                Child = recuadro,
                StretchDirection = System.Windows.Controls.StretchDirection.DownOnly,
                Margin = new(alto * 0.3, alto * 0.12, alto * 0.3, alto * 0.12),
            },
        };
    }

    /// <summary>Un botón redondo: un círculo con el icono dentro, del color que se le dé.</summary>
    private static System.Windows.Controls.Grid Redondo(
        System.Windows.Media.Brush fondo,
        string claveDeIcono,
        System.Windows.Media.Brush trazo,
        double lado)
    {
        var recuadro = new System.Windows.Controls.Grid();
        recuadro.Children.Add(new System.Windows.Shapes.Ellipse { Fill = fondo });
        var icono = System.Windows.Application.Current?.TryFindResource(claveDeIcono) as System.Windows.Media.Geometry;
        if (icono is not null)
        {
            recuadro.Children.Add(new System.Windows.Shapes.Path
            {
                Data = icono,
                Stroke = trazo,
                StrokeThickness = Math.Max(1.2, lado / 55),
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Fill = System.Windows.Media.Brushes.Transparent,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new(Math.Max(4, lado * 0.27)),
            });
        }
        return recuadro;
    }

    /// <summary>Si el modo de captura es uno de los de IA.</summary>
    public static bool IsAiMode(TorvoTec.Core.Modelo.ModoCaptura modo) => modo is
        TorvoTec.Core.Modelo.ModoCaptura.Sticker or
        TorvoTec.Core.Modelo.ModoCaptura.Caricatura or
        TorvoTec.Core.Modelo.ModoCaptura.AiPhoto;

    private static readonly System.Windows.Media.Color AiFrom = System.Windows.Media.Color.FromRgb(207, 48, 17);
    private static readonly System.Windows.Media.Color AiTo = System.Windows.Media.Color.FromRgb(181, 23, 158);

    /// <summary>Un botón redondo de cristal translúcido, con borde brillante y sombra, y el icono dentro.<br/>
    /// Los modos de IA llevan además el degradado de color. Al pulsarlo se encoge un poco.</summary>
    private static System.Windows.Controls.Grid Cristal(string claveDeIcono, double lado, bool ai = false)
    {
        var radio = lado / 2;
        var borde = new System.Windows.Controls.Border
        {
            CornerRadius = new(radio),
            Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(89, 255, 255, 255),
                System.Windows.Media.Color.FromArgb(31, 255, 255, 255),
                45),
            BorderThickness = new(ai ? Math.Max(2, lado / 40) : Math.Max(1.2, lado / AltoDelTituloDelPanel)),
            BorderBrush = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(179, 255, 255, 255),
                System.Windows.Media.Color.FromArgb(51, 255, 255, 255),
                45),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = 0.35,
                BlurRadius = lado * 0.16,
                ShadowDepth = lado * 0.04,
                Direction = 270,
            },
        };

        if (ai)
        {
            // El degradado de IA, translúcido en el fondo y liso en el borde.
            borde.Background = new System.Windows.Media.LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(140, AiFrom.R, AiFrom.G, AiFrom.B),
                System.Windows.Media.Color.FromArgb(140, AiTo.R, AiTo.G, AiTo.B),
                45);
            borde.BorderBrush = new System.Windows.Media.LinearGradientBrush(AiFrom, AiTo, 45);
        }

        var pelotita = new System.Windows.Controls.Grid
        {
            RenderTransformOrigin = new(0.5, 0.5),
            RenderTransform = new System.Windows.Media.ScaleTransform(1, 1),
            Children = { borde },
        };

        var icono = System.Windows.Application.Current?.TryFindResource(claveDeIcono) as System.Windows.Media.Geometry;
        if (icono is not null)
        {
            pelotita.Children.Add(new System.Windows.Shapes.Path
            {
                Data = icono,
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(242, 255, 255, 255)),
                StrokeThickness = Math.Max(1.4, lado / 42),
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Fill = System.Windows.Media.Brushes.Transparent,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new(Math.Max(6, lado * 0.28)),
            });
        }

        // Al pulsar, se encoge un poco hasta que se suelta o el ratón sale.
        void Encoger(double hasta)
        {
            var animacion = new System.Windows.Media.Animation.DoubleAnimation(hasta, TimeSpan.FromMilliseconds(140)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase() };
            ((System.Windows.Media.ScaleTransform)pelotita.RenderTransform).BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, animacion);
            ((System.Windows.Media.ScaleTransform)pelotita.RenderTransform).BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, animacion);
        }

        pelotita.PreviewMouseLeftButtonDown += (_, _) => Encoger(0.95);
        pelotita.PreviewMouseLeftButtonUp += (_, _) => Encoger(1);
        pelotita.MouseLeave += (_, _) => Encoger(1);

        return pelotita;
    }

    /// <summary>El código QR sobre un marco blanco: la <see cref="ImagenQr"/> si la hay y, si no, el icono por defecto.</summary>
    private static System.Windows.FrameworkElement DibujarCodigoQr(CapaCodigoQr qr)
    {
        var marco = new System.Windows.Controls.Border
        {
            Background = System.Windows.Media.Brushes.White,
            Padding = new(Math.Max(2, qr.Ancho * 0.06)),
        };

        if (ImagenQr is not null)
        {
            marco.Child = new System.Windows.Controls.Image { Source = ImagenQr, Stretch = System.Windows.Media.Stretch.Uniform };
        }
        else if (System.Windows.Application.Current?.TryFindResource("IconoQr") is System.Windows.Media.Geometry geometria)
        {
            marco.Child = new System.Windows.Shapes.Path
            {
                Data = geometria,
                Fill = System.Windows.Media.Brushes.Black,
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 0.6,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };
        }

        return marco;
    }

    /// <summary>Pone o quita los botones de la cabina (cancelar, Listo, alternar y repetir) según lo que pida el evento,<br/>
    /// arregla los que ya estaban puestos y sincroniza los botones de compartir.</summary>
    public static void SincronizarBotones(TorvoTec.Core.Modelo.Evento evento)
    {
        // Las pantallas de compartir con un diseño de antes pasan al panel lateral.
        var pantallas = evento.Pantallas;
        if (pantallas.Compartir.VersionDelDiseno < PintorDePantalla.VersionDelDisenoDeCompartir)
        {
            pantallas.Compartir.UbicacionIconos = UbicacionIconosCompartir.PanelLateral;
            pantallas.Compartir.VersionDelDiseno = PintorDePantalla.VersionDelDisenoDeCompartir;
        }

        Sincronizar(pantallas.Captura, "cancelar", pantallas.Captura.MostrarBotonCancelar, medidas => new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = "Botón cancelar",
            Accion = "cancelar",
            ColorTrazo = "#FFFFFFFF",
            X = MargenDeBotones,
            Y = MargenDeBotones,
            Ancho = 96,
            Alto = 96,
        });

        // Los botones de cancelar ya puestos se llevan a su sitio y a su medida.
        foreach (var cancelar in pantallas.Captura.Capas.OfType<CapaBotonDeCabina>().Where(b => b.Accion == "cancelar"))
        {
            cancelar.X = MargenDeBotones;
            cancelar.Y = MargenDeBotones;
            cancelar.Ancho = 88;
            cancelar.Alto = 88;
        }

        Sincronizar(pantallas.Compartir, "listo", pantallas.Compartir.MostrarBotonListo, medidas => new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = "Botón Listo",
            Accion = "listo",
            X = medidas.Ancho - 260 - MargenDeBotones,
            Y = MargenDeBotones,
            Ancho = 260,
            Alto = 84,
        });

        var puedeAlternar = evento.Captura.Gif.Habilitado || evento.Captura.Foto.TambienCrearGif;
        Sincronizar(pantallas.Compartir, "alternar", puedeAlternar, medidas => new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = "Impresión / GIF",
            Accion = "alternar",
            Texto = "GIF",
            ColorFondo = "#FF383A3B",
            ColorTrazo = "#FFFFFFFF",
            ColorTexto = "#FFFFFF",
            Grosor = 3,
            X = MargenDeBotones,
            Y = MargenDeBotones,
            Ancho = 320,
            Alto = 84,
        });

        // Los botones de alternar que decían «Impresión» pasan a decir «GIF».
        foreach (var capa in pantallas.Compartir.Capas.OfType<CapaBotonDeCabina>().Where(b => b.Accion == "alternar" && b.Texto == "Impresión"))
        {
            capa.Texto = "GIF";
        }

        foreach (var capa in pantallas.Captura.Capas.OfType<CapaBotonDeCabina>().Where(b => b.Accion == "cancelar" && b.ColorTrazo == "#00FFFFFF"))
        {
            capa.ColorTrazo = "#FFFFFFFF";
        }
        Sincronizar(pantallas.Compartir, "repetir", pantallas.Compartir.MostrarBotonBorrarYRepetir, medidas => new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Nombre = "Borrar y repetir",
            Accion = "repetir",
            ColorFondo = "#FF6E6E6E",
            ColorTexto = "#FFFFFF",
            X = MargenDeBotones,
            Y = medidas.Alto - LadoDeBotonDeCompartir - MargenDeBotones,
            Ancho = LadoDeBotonDeCompartir,
            Alto = LadoDeBotonDeCompartir,
        });

        SincronizarBotonesDeCompartir(pantallas.Compartir);
    }

    /// <summary>Asegura que una pantalla tiene su botón de esa acción si tiene que estar, y se lo quita si no.</summary>
    private static void Sincronizar(
        TorvoTec.Core.Modelo.PantallaBase pantalla,
        string accion,
        bool activo,
        Func<(double Ancho, double Alto), CapaBotonDeCabina> crear)
    {
        var botones = pantalla.Capas.OfType<CapaBotonDeCabina>().Where(b => b.Accion == accion).ToList();
        if (!activo)
        {
            foreach (var boton in botones)
            {
                pantalla.Capas.Remove(boton);
            }
            return;
        }

        if (botones.Count == 0)
        {
            pantalla.Capas.Add(crear(Medidas(pantalla)));
        }
    }

    /// <summary>Si un canal de compartir ha de ponerse: imprimir siempre, y el QR si se muestra el código.</summary>
    private static bool CanalActivo(TorvoTec.Core.Modelo.PantallaCompartir compartir, string canal) => canal switch
    {
        "imprimir" => true,
        "qr" => compartir.MostrarCodigoQr,
        _ => false,
    };

    /// <summary>Pone los botones de compartir de los canales activos y quita los demás, los coloca según la ubicación de los iconos<br/>
    /// y pone o quita el panel lateral.</summary>
    public static void SincronizarBotonesDeCompartir(TorvoTec.Core.Modelo.PantallaCompartir compartir)
    {
        var botones = compartir.Capas.OfType<CapaBotonDeCompartir>().ToList();
        foreach (var capa in botones.Where(b => !CanalActivo(compartir, b.Canal)))
        {
            compartir.Capas.Remove(capa);
        }

        var activos = OrdenDeCanales.Where(c => CanalActivo(compartir, c)).ToList();
        var medidas = Medidas(compartir);
        var posiciones = PosicionesDeCompartir(compartir.UbicacionIconos, activos.Count, medidas);

        for (var i = 0; i < activos.Count; i++)
        {
            var canal = activos[i];
            var boton = botones.FirstOrDefault(b => b.Canal == canal);
            if (boton is null)
            {
                boton = new()
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Nombre = "Botón " + canal,
                    Canal = canal,
                    ColorFondo = CapaBotonDeCompartir.ColorPorDefecto(),
                    Ancho = LadoDeBotonDeCompartir,
                    Alto = LadoDeBotonDeCompartir,
                    X = posiciones[i].X,
                    Y = posiciones[i].Y,
                };
                compartir.Capas.Add(boton);
            }
            else if (compartir.UbicacionIconos != UbicacionIconosCompartir.Personalizado)
            {
                // Fuera de la ubicación libre la posición la manda el orden, así que se recoloca siempre.
                boton.X = posiciones[i].X;
                boton.Y = posiciones[i].Y;
            }

            boton.MostrarEtiqueta = compartir.MostrarEtiquetasDeTexto;

            // Si el botón lleva su texto, se le hace sitio debajo del círculo.
            boton.Alto = boton.MostrarEtiqueta ? boton.Ancho + boton.TamanoTexto * 1.8 : boton.Ancho;
        }

        if (compartir.UbicacionIconos == UbicacionIconosCompartir.PanelLateral)
        {
            ColocarEnPanelLateral(compartir);
        }
        else if (compartir.UbicacionIconos != UbicacionIconosCompartir.Personalizado)
        {
            QuitarPanelLateral(compartir);
        }
    }

    /// <summary>Si la capa es de las que se generan solas en una pantalla: los botones, los iconos de modo y el panel lateral con su título.</summary>
    public static bool EsGenerada(Capa capa) => capa is
        CapaIconoDeModo or
        CapaBotonDeGaleria or
        CapaBotonDeCabina or
        CapaBotonDeCompartir ||
        (capa is CapaFigura && capa.Nombre == NombreDelPanelLateral) ||
        (capa is CapaTexto && capa.Nombre == NombreDelTituloDelPanel);

    /// <summary>La zona que ocupa el panel lateral: la columna de la derecha o, si la pantalla es alta, una franja abajo.</summary>
    public static System.Windows.Rect ZonaDelPanelLateral(TorvoTec.Core.Modelo.PantallaCompartir compartir)
    {
        var (ancho, alto) = Medidas(compartir);
        if (alto > ancho)
        {
            // En vertical el panel mide lo que piden el título, los botones y el Listo.
            var shareButtons = compartir.Capas.Count(c =>
                c is CapaBotonDeCompartir or CapaBotonDeCabina { Accion: "alternar" or "repetir" });
            var conListo = compartir.Capas.Any(c => c is CapaBotonDeCabina { Accion: "listo" });
            var alturaQueHaceFalta =
                RellenoDelPanel +
                AltoDelTituloDelPanel +
                HuecoDelPanel +
                (shareButtons * AltoMaximoDeBotonDelPanel) +
                (Math.Max(0, shareButtons - 1) * SeparacionDelPanel) +
                (conListo ? AltoDeListoDelPanel + HuecoDelPanel : 0) +
                RellenoDelPanel;
            // Como mucho, la mitad del alto de la pantalla.
            var altoDelPanel = Math.Min(Math.Round(alto * 0.5), alturaQueHaceFalta);
            return new(MargenDeBotones, alto - altoDelPanel - 56, ancho - AltoDeListoDelPanel, altoDelPanel);
        }

        var libreIzquierda = Math.Round(ancho * 0.58);
        return new(libreIzquierda, MargenDeBotones, ancho - libreIzquierda - MargenDeBotones, alto - AltoDeListoDelPanel);
    }

    private static void ColocarEnPanelLateral(TorvoTec.Core.Modelo.PantallaCompartir compartir)
    {
        var zona = ZonaDelPanelLateral(compartir);

        var fondo = compartir.Capas.OfType<CapaFigura>().FirstOrDefault(f => f.Nombre == NombreDelPanelLateral);
        if (fondo is null)
        {
            fondo = new()
            {
                Id = Guid.NewGuid().ToString("N"),
                Nombre = NombreDelPanelLateral,
                Forma = "redondeado",
                ColorRelleno = "#FF1E2021",
                Opacidad = 1,
                RadioEsquinas = RellenoDelPanel,
                Bloqueada = true,
            };
            compartir.Capas.Insert(0, fondo);
        }

        // Los paneles guardados con un 92 % de opacidad pasan a ser opacos.
        if (fondo.Opacidad == 0.92)
        {
            fondo.Opacidad = 1;
        }

        fondo.X = zona.X;
        fondo.Y = zona.Y;
        fondo.Ancho = zona.Width;
        fondo.Alto = zona.Height;

        var titulo = compartir.Capas.OfType<CapaTexto>().FirstOrDefault(t => t.Nombre == NombreDelTituloDelPanel);
        if (titulo is null)
        {
            titulo = new()
            {
                Id = Guid.NewGuid().ToString("N"),
                Nombre = NombreDelTituloDelPanel,
                Texto = Textos.TituloFinalParaElInvitado(ModoMostrado),
                Fuente = "Segoe UI",
                Tamano = 52,
                Color = "#FFFFFFFF",
                Negrita = true,
            };
            compartir.Capas.Insert(1, titulo);
        }

        // El título se pone siempre según el modo mostrado.
        titulo.Texto = Textos.TituloFinalParaElInvitado(ModoMostrado);
        titulo.X = zona.X + RellenoDelPanel;
        titulo.Y = zona.Y + RellenoDelPanel;
        titulo.Ancho = zona.Width - RellenoDelPanel * 2;
        titulo.Alto = AltoDelTituloDelPanel;

        var botonListo = compartir.Capas.OfType<CapaBotonDeCabina>().FirstOrDefault(b => b.Accion == "listo");
        var yDelListo = zona.Bottom - RellenoDelPanel - AltoDeListoDelPanel;

        // Primero los de compartir (imprimir y QR), luego el de alternar y el de repetir.
        var debajoDelTitulo = titulo.Y + titulo.Alto + HuecoDelPanel;
        var juntoAlListo = botonListo is null ? zona.Bottom - RellenoDelPanel : yDelListo - HuecoDelPanel;

        var ordenDebajo = new List<Capa>();
        ordenDebajo.AddRange(new[] { "imprimir", "qr" }.SelectMany(canal => compartir.Capas.OfType<CapaBotonDeCompartir>().Where(b => b.Canal == canal)));
        ordenDebajo.AddRange(compartir.Capas.OfType<CapaBotonDeCabina>().Where(b => b.Accion == "alternar"));
        ordenDebajo.AddRange(compartir.Capas.OfType<CapaBotonDeCabina>().Where(b => b.Accion == "repetir"));

        var altoDeCada = ordenDebajo.Count == 0
            ? 0
            : Math.Min(AltoMaximoDeBotonDelPanel, ((juntoAlListo - debajoDelTitulo) - (SeparacionDelPanel * (ordenDebajo.Count - 1))) / ordenDebajo.Count);

        for (var i = 0; i < ordenDebajo.Count; i++)
        {
            var capa = ordenDebajo[i];
            capa.X = zona.X + RellenoDelPanel;
            capa.Y = debajoDelTitulo + (i * (altoDeCada + SeparacionDelPanel));
            capa.Ancho = zona.Width - RellenoDelPanel * 2;
            capa.Alto = altoDeCada;
            if (capa is CapaBotonDeCompartir sinLetra)
            {
                sinLetra.MostrarEtiqueta = false;
            }
        }

        if (botonListo is not null)
        {
            botonListo.X = zona.X + RellenoDelPanel;
            botonListo.Y = yDelListo;
            botonListo.Ancho = zona.Width - RellenoDelPanel * 2;
            botonListo.Alto = AltoDeListoDelPanel;
        }
    }

    private static void QuitarPanelLateral(TorvoTec.Core.Modelo.PantallaCompartir compartir)
    {
        compartir.Capas.RemoveAll(c => c.Nombre is NombreDelPanelLateral or NombreDelTituloDelPanel);
    }

    /// <summary>Dónde va cada botón de compartir según la ubicación de los iconos: en columna a la izquierda o a la derecha,<br/>
    /// o en fila abajo, con el grupo centrado.</summary>
    private static List<(double X, double Y)> PosicionesDeCompartir(
        UbicacionIconosCompartir ubicacion,
        int cantidad,
        (double Ancho, double Alto) medidas)
    {
        var tamanoDelGrupo = (cantidad * LadoDeBotonDeCompartir) + (Math.Max(0, cantidad - 1) * 40);
        var posiciones = new List<(double, double)>();

        for (var i = 0; i < cantidad; i++)
        {
            var paso = i * 160;
            posiciones.Add(ubicacion switch
            {
                UbicacionIconosCompartir.Izquierda => (MargenDeBotones, ((medidas.Alto - tamanoDelGrupo) / 2) + paso),
                UbicacionIconosCompartir.Abajo => ((medidas.Ancho - tamanoDelGrupo) / 2 + paso, medidas.Alto - LadoDeBotonDeCompartir - MargenDeBotones),
                _ => (medidas.Ancho - LadoDeBotonDeCompartir - MargenDeBotones, ((medidas.Alto - tamanoDelGrupo) / 2) + paso),
            });
        }

        return posiciones;
    }

    private static System.Windows.FrameworkElement DibujarBotonDeGaleria(CapaBotonDeGaleria galeria)
    {
        var recuadro = new System.Windows.Controls.Border
        {
            BorderBrush = Pincel(galeria.ColorMarco, System.Windows.Media.Brushes.White),
            BorderThickness = new(galeria.GrosorMarco),
            CornerRadius = new(galeria.Redondeo),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 30, 30, 30)),
            ClipToBounds = true,
        };

        var icono = System.Windows.Application.Current?.TryFindResource("IconoGaleria") as System.Windows.Media.Geometry;
        if (icono is not null)
        {
            recuadro.Child = new System.Windows.Shapes.Path
            {
                Data = icono,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = Math.Max(1.2, galeria.Ancho / 60),
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Fill = System.Windows.Media.Brushes.Transparent,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new(Math.Max(8, galeria.Ancho * 0.22)),
            };
        }

        return recuadro;
    }

    /// <summary>El icono de un modo de captura: la imagen propia si la tiene o el icono del modo, y debajo, si se pide, el nombre del modo.</summary>
    private static System.Windows.FrameworkElement DibujarIconoDeModo(CapaIconoDeModo icono)
    {
        var rejilla = new System.Windows.Controls.Grid();
        rejilla.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        rejilla.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });

        System.Windows.FrameworkElement dibujo;
        if (!string.IsNullOrWhiteSpace(icono.RutaImagen) && System.IO.File.Exists(icono.RutaImagen))
        {
            dibujo = new System.Windows.Controls.Image { Source = Cargar(icono.RutaImagen), Stretch = System.Windows.Media.Stretch.Uniform };
        }
        else
        {
            var claveDeIcono = icono.Modo switch
            {
                TorvoTec.Core.Modelo.ModoCaptura.Gif => "IconoGif",
                TorvoTec.Core.Modelo.ModoCaptura.Boomerang => "IconoInfinito",
                TorvoTec.Core.Modelo.ModoCaptura.Video => "IconoVideo",
                TorvoTec.Core.Modelo.ModoCaptura.Sticker => "IconoSticker",
                TorvoTec.Core.Modelo.ModoCaptura.Caricatura => "IconoCaricatura",
                TorvoTec.Core.Modelo.ModoCaptura.AiPhoto => "IconoFotoIa",
                _ => "IconoCamara",
            };

            // Con los colores por defecto se pinta de cristal; con otros, como círculo liso de esos colores.
            dibujo = icono.ColorFondo == "#B3888888" && icono.ColorIcono == "#FF3A3A3A"
                ? Cristal(claveDeIcono, icono.Ancho, IsAiMode(icono.Modo))
                : Redondo(
                    Pincel(icono.ColorFondo, System.Windows.Media.Brushes.Gray),
                    claveDeIcono,
                    Pincel(icono.ColorIcono, System.Windows.Media.Brushes.Black),
                    icono.Ancho);
        }

        dibujo.Width = Math.Max(1, icono.Ancho);
        dibujo.Height = Math.Max(1, icono.Ancho);
        dibujo.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        System.Windows.Controls.Grid.SetRow(dibujo, 0);
        rejilla.Children.Add(dibujo);

        if (icono.MostrarTexto)
        {
            var etiqueta = new System.Windows.Controls.TextBlock
            {
                Text = EtiquetaDelModo(icono.Modo),
                FontFamily = new(icono.Fuente),
                FontSize = Math.Max(1, icono.TamanoTexto),
                FontWeight = icono.Negrita ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                Foreground = Pincel(icono.ColorTexto, System.Windows.Media.Brushes.White),
                TextAlignment = System.Windows.TextAlignment.Center,
                Margin = new(0, icono.TamanoTexto * 0.3, 0, 0),
            };
            System.Windows.Controls.Grid.SetRow(etiqueta, 1);
            rejilla.Children.Add(etiqueta);
        }

        return rejilla;
    }

    /// <summary>Convierte un color como «#EEEEEE» o «#F0EEEEEE» en un pincel; si falta o no es válido, da el de por defecto.</summary>
    public static System.Windows.Media.Brush Pincel(string? color, System.Windows.Media.Brush porDefecto)
    {
        if (string.IsNullOrWhiteSpace(color))
        {
            return porDefecto;
        }

        try
        {
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }
        catch (FormatException)
        {
            return porDefecto;
        }
    }

    /// <summary>Carga una imagen de un archivo, ya congelada. Si no existe o no se puede leer, da null.<br/>
    /// Si se da un ancho máximo y la imagen es más ancha, se decodifica a ese ancho.</summary>
    public static System.Windows.Media.Imaging.BitmapImage? Cargar(string ruta, int anchoMaximo = 0)
    {
        if (string.IsNullOrWhiteSpace(ruta) || !System.IO.File.Exists(ruta))
        {
            return null;
        }

        try
        {
            var imagen = new System.Windows.Media.Imaging.BitmapImage();
            imagen.BeginInit();
            if (anchoMaximo > 0 && AnchoDe(ruta) > anchoMaximo)
            {
                // Se decodifica más pequeña para no cargar la imagen entera.
                imagen.DecodePixelWidth = anchoMaximo;
            }
            imagen.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            imagen.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            imagen.UriSource = new(ruta);
            imagen.EndInit();
            imagen.Freeze();
            return imagen;
        }
        catch (Exception error) when (error is System.IO.IOException or NotSupportedException or UriFormatException or UnauthorizedAccessException or System.IO.FileFormatException)
        {
            return null;
        }
    }

    /// <summary>El ancho en píxeles de una imagen, leyendo solo su cabecera. Si no se puede leer, da 0.</summary>
    public static int AnchoDe(string ruta)
    {
        try
        {
            using var archivo = System.IO.File.OpenRead(ruta);
            return System.Windows.Media.Imaging.BitmapFrame.Create(
                archivo,
                System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None).PixelWidth;
        }
        catch (Exception error) when (error is System.IO.IOException or NotSupportedException or UnauthorizedAccessException or System.IO.FileFormatException or InvalidOperationException)
        {
            return 0;
        }
    }
}
