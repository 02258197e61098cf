// Stand-in for an ALTER checkout's desktop bridge: starts the page server of src/main.mjs,
// prints its pairing link as one line of JSON and exits when stdin closes.
import { randomBytes } from "node:crypto";
import { serve } from "../src/main.mjs";

const server = await serve(process.cwd());
const token = randomBytes(16).toString("hex");
console.log(JSON.stringify({ url: `http://127.0.0.1:${server.address().port}/#pair=${token}` }));
process.stdin.on("end", () => process.exit(0));
process.stdin.resume();
