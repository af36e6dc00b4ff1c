namespace TorvoTec.Cuenta.AiPhoto;

/// <summary>
/// A imagem devolvida por um provedor de IA.
/// </summary>
/// <param name="Bytes">Os bytes da imagem editada, exatamente como recebidos do provedor.</param>
/// <param name="IsPng"><c>true</c> quando são PNG; <c>false</c> quando são JPEG.</param>
public sealed record AiEditedImage(byte[] Bytes, bool IsPng);
