module Main

[<EntryPoint>]
let main argv =
    printfn "%s" (Util.greet "world")
    0
