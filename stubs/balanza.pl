#!/usr/bin/perl
# Stand-in for a serial scale (a device; the real one is not rebuilt here).
# It lets CalveLia's ScaleService read a weight through System.IO.Ports for real.
# Put it behind a pseudo-terminal made by socat, for example:
#   socat PTY,link=/tmp/balanza,raw,echo=0 EXEC:"perl stubs/balanza.pl 1.250"
# and set the scale port to /tmp/balanza. Every request that arrives, whatever the
# protocol (Systel, Kretz, Toledo or Generic), is answered with the weight in kg that
# it was started with: STX, the weight, "kg", CR.
use strict;
use warnings;

my $peso = sprintf('%.3f', shift // 0);
binmode STDIN;
binmode STDOUT;
$| = 1;

while (sysread(STDIN, my $pedido, 64)) {
    syswrite(STDOUT, "\x02" . $peso . "kg\r");
}
