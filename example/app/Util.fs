module Util

let greet name = "Hello, " + name
