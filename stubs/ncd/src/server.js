// Stands in for the NCD Workbench app, which is not in this repo: answers on the port that Setup prints.
require("http").createServer((req, res) => res.end("NCD Workbench\n")).listen(4205);
