// SKELETON — replaced by the OCR helper
namespace Windows.Media.Ocr { public class OcrEngine { } }
namespace Windows.Graphics.Imaging { public class SoftwareBitmap { } }
namespace Windows.Storage.Streams { public interface IRandomAccessStream { } }
namespace Windows.Globalization { public class Language { } }
