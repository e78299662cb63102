// The client's GpuInfoPayload.cs imports the HandyControl namespace, which only the WPF build has.
namespace HandyControl.Controls { }
