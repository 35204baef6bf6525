using System.Runtime.InteropServices;

namespace NorroFen.Media;

/// <summary>
/// 코덱 설정 COM 인터페이스 ICodecAPI. 부르는 것은 SetValue 뿐이고, 앞의 메서드는 vtable 의 자리를 채운다.
/// </summary>
[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecApi
{
    /// <summary>
    /// Keep these methods in this order: COM calls by vtable slot, so reordering or dropping one
    /// makes SetValue call another method.
    /// </summary>
    [PreserveSig] int IsSupported(in Guid api);
    [PreserveSig] int IsModifiable(in Guid api);
    [PreserveSig] int GetParameterRange(in Guid api, out object min, out object max, out object step);
    [PreserveSig] int GetParameterValues(in Guid api, out nint values, out uint count);
    [PreserveSig] int GetDefaultValue(in Guid api, out object value);
    [PreserveSig] int GetValue(in Guid api, out object value);
    /// <summary>
    /// The in object parameter is passed as a pointer to a VARIANT built from the boxed value,
    /// whose runtime type sets the VARIANT type.
    /// </summary>
    [PreserveSig] int SetValue(in Guid api, in object value);
}

/// <summary>코덱 속성(CODECAPI_*)과 그 설정. 설정은 던지지 않고 HRESULT 를 돌려준다.</summary>
internal static class CodecApi
{
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");       // AVLowLatencyMode
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");  // AVEncCommonRateControlMode
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");      // AVEncCommonMeanBitRate
    public static readonly Guid MaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");       // AVEncCommonMaxBitRate
    public static readonly Guid BufferSize = new("0db96574-b6a4-4c8b-8106-3773de0310cd");       // AVEncCommonBufferSize
    public static readonly Guid Quality = new("fcbf57a3-7ea5-4b0c-9644-69b40c39c391");          // AVEncCommonQuality
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");          // AVEncMPVGOPSize
    public static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");    // AVEncMPVDefaultBPictureCount
    public static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");    // AVEncVideoForceKeyFrame
    public static readonly Guid MaxQp = new("3daf6f66-a6a7-45e0-a8e5-f2743f46a3a2");            // AVEncVideoMaxQP
    public static readonly Guid MinQp = new("0ee22c6a-a37c-4568-b5f1-9d4c2b3ab886");            // AVEncVideoMinQP

    /// <summary>VT_UI4 값으로 정한다.</summary>
    public static int Set(ICodecApi codec, Guid property, uint value) => codec.SetValue(property, value);

    /// <summary>VT_BOOL 값으로 정한다.</summary>
    public static int Set(ICodecApi codec, Guid property, bool value) => codec.SetValue(property, value);
}
