/*
 * Enumerations listing capture modes and actions, drawable shape kinds, and editor tools.
 */
namespace Mivozo.App;
public enum CaptureMode { AllInOne, Image, Video, Scroll, Text }
public enum CaptureAction { Image, Video, Scroll, Text }
public enum ShapeKind { Rectangle, Ellipse, Line, Arrow }
public enum Tool { Select, Arrow, Rectangle, Ellipse, Line, Pen, Highlighter, Text, Step, Blur, Crop, Ocr }
