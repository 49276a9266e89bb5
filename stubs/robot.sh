#!/bin/sh
# Stand-in for the CuteBot on the serial line (not the robot): in the folder given, a pseudo-terminal
# linked there as COM3, where Mono's SerialPort opens "COM3"; every line it receives is written to
# robot.log in that folder. It only records, it never answers.
# Usage: stubs/robot.sh FOLDER
cd "$1" && exec socat -u pty,raw,echo=0,link=COM3 CREATE:robot.log
