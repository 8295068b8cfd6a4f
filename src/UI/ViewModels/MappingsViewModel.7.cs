using System;
using System.Collections.Concurrent;
using System.Text.Json;
using ControllerMapper.Config;
using ControllerMapper.Controllers;
using ControllerMapper.Core.Logging;
using ControllerMapper.Core.Mvvm;
using ControllerMapper.Diagnostics;
using ControllerMapper.Engine;
using ControllerMapper.Input;
using ControllerMapper.Input.Desktop;
using ControllerMapper.Localization;
using ControllerMapper.Mapping;
using ControllerMapper.Services;
using ControllerMapper.UI.Input;
using Button = ControllerMapper.Input.ControllerButtons;
using ControllerAxis = ControllerMapper.Input.ControllerAxis;
using ControllerSwipeDirection = ControllerMapper.Input.ControllerSwipeDirection;

namespace ControllerMapper.UI.ViewModels;

public sealed partial class MappingsViewModel : ObservableObject, IDisposable
{
}
