// Stand-in for an ALTER checkout's page server: a plain page on 127.0.0.1, on a port the system
// gives, that shows the workspace folder and how many requests it has answered.
import { createServer } from "node:http";

export function serve(folder) {
  let answered = 0;
  const server = createServer((request, response) => {
    answered++;
    response.writeHead(200, { "content-type": "text/plain; charset=utf-8" });
    response.end(`ALTER workspace: ${folder}\nRequests answered: ${answered}\n`);
  });
  return new Promise(resolve => server.listen(0, "127.0.0.1", () => resolve(server)));
}
