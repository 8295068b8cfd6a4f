using ControllerMapper.Mapping;
using ControllerMapper.Tests.VirtualController;
using ControllerMapper.UI.ViewModels;
using ControllerMapper.VirtualController;
using static ControllerMapper.Tests.VirtualController.ViGEmVirtualControllerTests;

namespace ControllerMapper.Tests.UI;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, so only one at a time uses the ViGEm bus.
/// </summary>
[Collection(ViGEmBusCollection.Name)]
public sealed class VirtualControllerViewModelTests
{
    [Fact]
    public void TheTypeChosenReachesTheMapperAndTheStatusFollowsThePad()
    {
        FakeSource source = new();
        using ViGEmVirtualController pad = new(new NullLogger());
        using ControllerInputMapper mapper = source.MapperFor(pad);
        VirtualControllerViewModel viewModel = new(mapper, pad);
        List<string?> changed = [];
        viewModel.PropertyChanged += (_, e) => { lock (changed) changed.Add(e.PropertyName); };

        viewModel.SelectedType = VirtualControllerType.Xbox360;

        Assert.Equal(VirtualControllerType.Xbox360, mapper.GetVirtualControllerType());
        // Status arrives asynchronously from the pad, so the test waits for it.
        WaitUntil(() => viewModel.StatusText == "Virtual Xbox 360 controller connected as player 1.");
        // Connecting, then connected: both notices have arrived.
        WaitUntil(() => { lock (changed) return changed.Count(name => name == nameof(viewModel.StatusText)) == 2; });
        lock (changed) Assert.Contains(nameof(viewModel.SelectedType), changed);

        // Once disposed, the view model no longer follows the pad or the mapper.
        viewModel.Dispose();
        lock (changed) changed.Clear();
        mapper.SetVirtualControllerType(VirtualControllerType.Off);
        // Once the pad is back to Initial its notices would have fired, and the pause gives late
        // ones time to arrive.
        WaitUntil(() => pad.Status == VirtualControllerStatus.Initial);
        Thread.Sleep(50);
        // A language change elsewhere may still refresh every view model ("").
        lock (changed) Assert.All(changed, name => Assert.Equal(string.Empty, name));
        Assert.Equal("No virtual controller is plugged in.", viewModel.StatusText);
    }
}
