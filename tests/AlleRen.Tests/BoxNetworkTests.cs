using System.Diagnostics;
using Xunit;

namespace AlleRen.Tests;

/// <summary>
/// The converter run as the box (no DOTNET_RUNNING_IN_CONTAINER), from its own build output, inside private mount,
/// PID and network namespaces: /etc, /tmp and its own folder are overlays on a private tmpfs, /dev is a private tmpfs with the few
/// nodes it needs (and a plain /dev/watchdog), LEDs are hidden, the network holds only lo and a veth eth0, and the host
/// commands are shims. Nothing it writes reaches this machine; when the shell (PID 1 there) ends, the converter dies.
/// </summary>
public class BoxNetworkTests
{
    private const string Box = """
        exec 2>&1; set -e; T=$1; N=$1/ns
        mount -t tmpfs tmpfs $N; mkdir $N/dev $N/eu $N/ew $N/tu $N/tw $N/cu $N/cw; mount -t tmpfs tmpfs $N/dev
        for d in null zero full random urandom; do touch $N/dev/$d; mount --bind /dev/$d $N/dev/$d; done
        mkdir $N/dev/shm; touch $N/dev/watchdog; mount --move $N/dev /dev
        mount -t sysfs sysfs /sys; if [ -d /sys/class/leds ]; then mount -t tmpfs tmpfs /sys/class/leds; fi
        mount -t overlay overlay -o lowerdir=/etc,upperdir=$N/eu,workdir=$N/ew /etc
        mount -t overlay overlay -o lowerdir="$2",upperdir=$N/cu,workdir=$N/cw "$2"
        mount -t overlay overlay -o lowerdir=/tmp,upperdir=$N/tu,workdir=$N/tw /tmp
        ip link set lo up; ip link add eth0 type veth peer name eth1; ip link set eth0 up; ip link set eth1 up
        mkdir -p /etc/network; rm -f /etc/resolv.conf; echo 'nameserver 10.0.0.53' > /etc/resolv.conf
        printf 'auto eth0\niface eth0 inet static\n    hostname wrong\n    address 10.0.0.2\n    netmask 255.255.255.0\n    gateway 10.0.0.1\n    dns-nameservers 10.0.0.53\n' > /etc/network/interfaces
        cd "$2"; HOME=$T dotnet AlleRen.dll --urls http://127.0.0.1:0 > $T/log 2>&1 &
        i=0; while [ ! -e $T/bin/reboot.called ] && [ $i -lt 200 ]; do sleep 0.1; i=$((i+1)); done
        if [ ! -e $T/bin/reboot.called ]; then tail -40 $T/log; exit 1; fi
        echo ===; cat /etc/network/interfaces; echo ===; cat /etc/resolv.conf
        """;

    // The self-check on the box (and the network page save through the same writer)
    [Fact]
    public async Task SelfCheck_WritesNoSecondDnsWhenThereIsNone()
    {
        var converter = WebInterfaceTests.ConverterOutDir;
        var dir = Directory.CreateTempSubdirectory("alleren-box-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "ns"));
        var bin = Directory.CreateDirectory(Path.Combine(dir, "bin")).FullName;
        foreach (var cmd in new[] { "passwd", "reboot", "route", "date", "supervisorctl", "modprobe" })
        {
            var path = Path.Combine(bin, cmd);
            File.WriteAllText(path, cmd == "reboot" ? "#!/bin/sh\necho \"$*\" > \"$0.called\"\n" : "#!/bin/sh\nexit 0\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var psi = new ProcessStartInfo("unshare", ["--mount", "--propagation", "private", "--net", "--pid", "--fork", "--kill-child", "--mount-proc",
            "sh", "-c", Box, "box", dir, converter]) { RedirectStandardOutput = true };
        foreach (var key in psi.Environment.Keys.Where(k => k.StartsWith("RMS_CONVERTER_") || k is "DOTNET_RUNNING_IN_CONTAINER" or "RunningIntegrationTest" or "RF_DONGLE_FILE").ToList())
            psi.Environment.Remove(key);
        psi.Environment["PATH"] = bin + Path.PathSeparator + psi.Environment["PATH"];
        psi.Environment["RMS_CONVERTER_WebServiceAddress"] = "127.0.0.1:1";
        psi.Environment["RMS_CONVERTER_WebServiceHttps"] = "false";
        using var box = Process.Start(psi);
        try
        {
            var output = box.StandardOutput.ReadToEndAsync();
            var ended = box.WaitForExit(30000);
            box.Kill(true);
            var text = await output;
            var files = text.Split("===\n");
            Assert.True(ended && box.ExitCode == 0 && files.Length == 3, text);
            Assert.Contains("hostname rms-conv", files[1]);
            Assert.Contains("    dns-nameservers 10.0.0.53\n", files[1]);
            Assert.Equal("nameserver 10.0.0.53", files[2].Trim());
        }
        finally
        {
            box.Kill(true);
            Directory.Delete(dir, true);
        }
    }
}
