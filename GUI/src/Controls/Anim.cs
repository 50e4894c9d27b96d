using Avalonia;
using Avalonia.Animation;
using Avalonia.Media;
using GUI.Theme;

namespace GUI.Controls;
