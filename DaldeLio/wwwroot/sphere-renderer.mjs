// sphere-renderer.mjs: a WebGL canvas, scene, camera and light filling the mount element.
import { WebGLRenderer, Scene, PerspectiveCamera, AmbientLight, DirectionalLight } from './vendor/three-0.180.0/three.module.js';

export function createRenderer(mount) {
  const renderer = new WebGLRenderer({ antialias: true, alpha: true });
  renderer.setPixelRatio(Math.min(window.devicePixelRatio, 2));
  const scene = new Scene();
  const camera = new PerspectiveCamera(40, 1, 0.1, 100);
  camera.position.set(0, 0, 6);
  scene.add(new AmbientLight(0xffffff, 1.2), new DirectionalLight(0xffffff, 1.5));
  const resize = () => {
    const { width, height } = mount.getBoundingClientRect();
    renderer.setSize(width, height, false);
    camera.aspect = width / Math.max(height, 1);
    camera.updateProjectionMatrix();
  };
  mount.append(renderer.domElement);
  new ResizeObserver(resize).observe(mount);
  resize();
  return { renderer, scene, camera, render: () => renderer.render(scene, camera) };
}
