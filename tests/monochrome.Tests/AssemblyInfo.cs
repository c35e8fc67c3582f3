// Mono's WinForms/libgdiplus is not safe when several test collections create controls at once:
// run the test collections one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
